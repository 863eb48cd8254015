// Stand-in for VST.NET's Jacobi.Vst.Core.Host: the host and plug-in interfaces the VST host module
// implements and calls.
using System;
using System.Drawing;

namespace Jacobi.Vst.Core.Host
{
    /// <summary>The host's side, implemented by the project's VST module.</summary>
    public interface IVstHostCommandStub
    {
        bool BeginEdit(int index);
        VstCanDoResult CanDo(string cando);
        bool CloseFileSelector(VstFileSelect fileSelect);
        bool EndEdit(int index);
        VstAutomationStates GetAutomationState();
        int GetBlockSize();
        string GetDirectory();
        int GetInputLatency();
        VstHostLanguage GetLanguage();
        int GetOutputLatency();
        VstProcessLevels GetProcessLevel();
        string GetProductString();
        float GetSampleRate();
        VstTimeInfo GetTimeInfo(VstTimeInfoFlags filterFlags);
        string GetVendorString();
        int GetVendorVersion();
        bool IoChanged();
        bool OpenFileSelector(VstFileSelect fileSelect);
        bool ProcessEvents(VstEvent[] events);
        bool SizeWindow(int width, int height);
        bool UpdateDisplay();
        int GetCurrentPluginID();
        int GetVersion();
        void ProcessIdle();
        void SetParameterAutomated(int index, float value);
    }

    public interface IVstPluginCommandStub
    {
        void Open();
        void Close();
        void SetSampleRate(float sampleRate);
        void SetBlockSize(int blockSize);
        bool SetProcessPrecision(VstProcessPrecision precision);
        void MainsChanged(bool onoff);
        void StartProcess();
        void StopProcess();
        int GetVstVersion();
        int GetVendorVersion();
        string GetVendorString();
        string GetProductString();
        string GetEffectName();
        VstPluginCategory GetCategory();
        float GetParameter(int index);
        void SetParameter(int index, float value);
        string GetParameterName(int index);
        string GetParameterLabel(int index);
        string GetParameterDisplay(int index);
        void ProcessReplacing(VstAudioBuffer[] inputs, VstAudioBuffer[] outputs);
        bool EditorGetRect(out Rectangle rect);
        bool EditorOpen(IntPtr hWnd);
        void EditorIdle();
        void EditorClose();
    }

    public interface IVstPluginCommands20
    {
        bool ProcessEvents(VstEvent[] events);
    }

    public class VstPluginInfo
    {
        public int AudioInputCount { get; set; }
        public int AudioOutputCount { get; set; }
        public int ParameterCount { get; set; }
        public VstPluginFlags Flags { get; set; }
        public int PluginID { get; set; }
    }

    public interface IVstPluginContext
    {
        IVstPluginCommandStub PluginCommandStub { get; }
        VstPluginInfo PluginInfo { get; }
    }
}
