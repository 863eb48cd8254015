// Stand-in for VST.NET's Jacobi.Vst.Interop.Host and for the VST plug-in it loads: no plug-in can
// load here, so every existing file opens as the same plain plug-in: 2 inputs, 2 outputs, one
// "Gain" parameter (1.0 at first), audio out = in × Gain, every MIDI event kept in Events, effect
// name = the file name without extension, and an editor that draws nothing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Jacobi.Vst.Core;
using Jacobi.Vst.Core.Host;

namespace Jacobi.Vst.Interop.Host
{
    public class VstPluginContext : IVstPluginContext
    {
        VstPluginContext(string path)
        {
            PluginCommandStub = new StandInPlugin(path);
            PluginInfo = new VstPluginInfo
            {
                AudioInputCount = 2,
                AudioOutputCount = 2,
                ParameterCount = 1,
                Flags = VstPluginFlags.HasEditor | VstPluginFlags.CanReplacing,
                PluginID = 0x5374496E
            };
        }

        /// <summary>Throws when there is no file at path.</summary>
        public static VstPluginContext Create(string pluginPath, IVstHostCommandStub hostCmdStub)
        {
            if (!File.Exists(pluginPath))
                throw new FileNotFoundException("No VST plug-in at " + pluginPath, pluginPath);
            return new VstPluginContext(pluginPath);
        }

        public IVstPluginCommandStub PluginCommandStub { get; private set; }

        public VstPluginInfo PluginInfo { get; private set; }
    }

    public class StandInPlugin : IVstPluginCommandStub, IVstPluginCommands20
    {
        readonly string name;
        float gain = 1f;

        internal StandInPlugin(string path)
        {
            name = Path.GetFileNameWithoutExtension(path);
        }

        /// <summary>Every MIDI event the host sent, in order.</summary>
        public readonly List<VstMidiEvent> Events = new List<VstMidiEvent>();

        public bool EditorOpened { get; private set; }

        public void Open() { }
        public void Close() { }
        public void SetSampleRate(float sampleRate) { }
        public void SetBlockSize(int blockSize) { }
        public bool SetProcessPrecision(VstProcessPrecision precision) { return precision == VstProcessPrecision.Process32; }
        public void MainsChanged(bool onoff) { }
        public void StartProcess() { }
        public void StopProcess() { }
        public int GetVstVersion() { return 2400; }
        public int GetVendorVersion() { return 1; }
        public string GetVendorString() { return "Stand-in"; }
        public string GetProductString() { return "Stand-in plug-in"; }
        public string GetEffectName() { return name; }
        public VstPluginCategory GetCategory() { return VstPluginCategory.Effect; }

        public float GetParameter(int index) { return gain; }
        public void SetParameter(int index, float value) { gain = value; }
        public string GetParameterName(int index) { return "Gain"; }
        public string GetParameterLabel(int index) { return "x"; }
        public string GetParameterDisplay(int index) { return gain.ToString("0.00"); }

        public void ProcessReplacing(VstAudioBuffer[] inputs, VstAudioBuffer[] outputs)
        {
            for (int c = 0; c < outputs.Length; c++)
                for (int i = 0; i < outputs[c].SampleCount; i++)
                    outputs[c][i] = inputs[c][i] * gain;
        }

        public bool ProcessEvents(VstEvent[] events)
        {
            foreach (var e in events)
                if (e is VstMidiEvent)
                    Events.Add((VstMidiEvent)e);
            return true;
        }

        public bool EditorGetRect(out Rectangle rect)
        {
            rect = new Rectangle(0, 0, 320, 200);
            return true;
        }

        public bool EditorOpen(IntPtr hWnd) { EditorOpened = true; return true; }
        public void EditorIdle() { }
        public void EditorClose() { EditorOpened = false; }
    }
}
