/*
 * Hosts a VST 2 plugin DLL as a processing module, one sample at a time. Load opens the plugin
 * through the Jacobi VST.NET interop, builds one-sample buffers, and either reapplies saved
 * parameters or reads the plugin's parameters into Parameters; Dispose and a later Load tear the
 * plugin down again in reverse order. Trigger queues MIDI byte arrays from other modules such as
 * KeyBoard, or runs the export and import menu commands when it receives strings. Each Process
 * call flushes queued MIDI to the plugin, pushes the current input values through
 * ProcessReplacing, and copies the results to the outputs. The class also answers the plugin's
 * host callbacks, mostly with fixed defaults.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Jacobi.Vst.Core;
using Jacobi.Vst.Core.Host;

using Jacobi.Vst.Interop.Host;
using BELVOVEX.Dsp.Modules.Core;
using System.ComponentModel;
using System.Windows.Forms;

using Assembly = System.Reflection.Assembly;
using System.IO;

using System.Drawing.Design;
namespace BELVOVEX.Dsp.Modules.Plugins
{
    [Serializable]
    [TypeConverter(typeof(PropertySorter))]
    public class VST : Module, IVstHostCommandStub
    {
        /// <summary>
        /// Shared by all VST instances and by VstFileEditor as the starting folder for file
        /// dialogs; Load sets it to the folder of each plugin it opens.
        /// </summary>
        public static string LastDirectory = "";

        public List<VstProgram> Programs;

        [Serializable]
        public class VstProgram
        {
            public int Index;
            public string Name;
            public VstProgram(int Index, string Name)
            {
                this.Index = Index;
                this.Name = Name;
            }

            public override string ToString()
            {
                return "[" + Index + "] " + Name;
            }
        }

        /// <summary>
        /// One plugin parameter as a text line: ToString writes 'index: name = value "display"
        /// label', and Parse reads that form back for ImportParameters.
        /// </summary>
        [Serializable]
        public class VstParameter
        {
            public int Index;
            public string Name;
            public float Value;
            public string Display;
            public string Label;
            public VstParameter(int Index,string Name,float Value,string Display,string Label)
            {
                this.Index = Index;
                this.Name = Name;
                this.Value = Value;
                this.Display = Display;
                this.Label = Label;
            }


            /// <summary>
            /// Example: '3: Cutoff = 0.5000000 "500" Hz' yields Index 3, Name Cutoff, Value 0.5,
            /// Display 500, Label Hz. The name runs up to the last '=', and the display spans from
            /// the first quote to the last. A line without ':' or '=' makes Substring throw, and
            /// ImportParameters catches that line by line.
            /// </summary>
            public static VstParameter Parse(string s)
            {
                var colon = s.IndexOf(":");
                var equals = s.LastIndexOf("=");

                int quote1 = s.IndexOf("\"");
                int quote2 = s.LastIndexOf("\"");

                string index = "";
                string name = "";
                string value = "";
                string display = "";
                string label = "";

                index = s.Substring(0, colon).Trim();
                name = s.Substring(colon + 1, equals - colon-1).Trim();
                // Without quotes, everything after '=' is the value, and Display and Label stay
                // empty.
                if (quote1 < 0)
                {
                    value = s.Substring(equals+1, s.Length - equals-1).Trim();
                }
                else
                {
                    value = s.Substring(equals + 1, quote1 - equals-1).Trim();
                    display = s.Substring(quote1+1, quote2 - quote1-1).Trim();
                    label = s.Substring(quote2+1, s.Length - quote2-1).Trim();
                }

                int parsedIndex = 0;
                // A non-numeric index becomes -1.
                if (!int.TryParse(index, out parsedIndex)) parsedIndex = -1;
                float parsedValue;

                // ToString formats with the current culture, so a file may use ',' or '.' as the
                // decimal separator; the text is tried as written, then with each separator
                // swapped, and a value that still cannot be read becomes 0.
                if (!float.TryParse(value,out parsedValue))
                    if (!float.TryParse(value.Replace(",", "."), out parsedValue))
                        if (!float.TryParse(value.Replace(".", ","), out parsedValue))
                            parsedValue = 0f;
                return new VstParameter(parsedIndex,name,parsedValue,display,label);

            }

            public override string ToString()
            {
                return Index + ": " + Name + " = " + Value.ToString("0.0000000") + " \"" + Display + "\" " + Label;
            }


        }

        /// <summary>
        /// Saved with the module. Load reapplies these values when the same file is loaded again,
        /// and SetParameterAutomated updates them by list position, which relies on position
        /// matching parameter index.
        /// </summary>
        public List<VstParameter> Parameters;

        /// <summary>
        /// Plugin-side buffers are not serialized; Load re-creates them for each plugin it opens.
        /// </summary>
        [NonSerializedAttribute]
        VstAudioBufferManager inputMgr;
        [NonSerializedAttribute]
        VstAudioBufferManager outputMgr;
        [NonSerializedAttribute]
        VstAudioBuffer[] inputBuffers;
        [NonSerializedAttribute]
        VstAudioBuffer[] outputBuffers;

        [NonSerializedAttribute]
        int inputCount;
        [NonSerializedAttribute]
        int outputCount;

        /// <summary>
        /// MIDI messages from Trigger waiting for the next Process call. Init re-creates the queue
        /// when it is null, as it is after binary deserialization, which skips field initializers.
        /// </summary>
        [NonSerializedAttribute]
        ConcurrentQueue<object> queue = new ConcurrentQueue<object>();

        /// <summary>
        /// Reused on each Process call to gather queued messages before they are sent to the plugin
        /// as one array.
        /// </summary>
        [NonSerializedAttribute]
        List<VstMidiEvent> VstEvents = new List<VstMidiEvent>(64);

        /// <summary>
        /// Load always sets this to 1, so each ProcessReplacing call handles a single sample.
        /// </summary>
        [Browsable(false)]
        public int BlockSize { get; set; }

        /// <summary>
        /// Guards Load so two loads of this module cannot interleave; the Filename setter takes
        /// GlobalLocker first and then this lock.
        /// </summary>
        object Locker;

        [PropertyOrder(-1)]
        [Editor(typeof(VstFileEditor), typeof(UITypeEditor))]
        public string Filename
        {
            get
            {
                return filename;
            }
            set
            {
                lock (GlobalLocker)
                {
                    Load(value);
                }
                


               
            }
        }


        VstPluginCategory category ;
        public VstPluginCategory Category
        {
            get
            {
                return category;
            }
        }

        public int VSTVersion { get; private set; }
        public int VendorVersion { get; private set; }
        public string VendorString { get; private set; }
        public string ProductString { get; private set; }

        private string filename = "";

        public VST()
            : base(2, 2, null)
        {
            Init();
        }
        public override void Init()
        {
            // The '|'-separated entries are the menu commands that Trigger receives as strings.
            Scheme.MenuExtension = "Export parameters...|Import parameters...";
            if (Locker == null) Locker = new object();

            if (queue == null) queue = new ConcurrentQueue<object>();
            if (VstEvents == null) VstEvents = new List<VstMidiEvent>(64);

            if (Programs == null) Programs = new List<VstProgram>();
            if (Parameters == null) Parameters = new List<VstParameter>();
            // Reopens the saved filename, if there is one, so the plugin and its saved Parameters
            // are restored.
            Load(filename);
        }

        private void Load(string filename)
        {
            lock (Locker)
            {


                try
                {
                    // With an empty name nothing is loaded, and any plugin already open stays
                    // open.
                    if (String.IsNullOrEmpty(filename))
                    {
                        return;
                    }



                    // A missing path falls back to a file of the same name in a 'vst' folder
                    // beside this assembly; if that file is missing too, the load is abandoned
                    // with the old plugin still open.
                    if (!File.Exists(filename))
                    {
                        var fn=Path.GetFileName(filename);

                        var vstfolder = Path.Combine(Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "vst"), fn);
                        if (File.Exists(vstfolder))
                            filename = vstfolder;
                        else
                            return;
                    }

                    // Saved parameters belong to one plugin file, so they are discarded when a
                    // different file is loaded.
                    if (this.filename != filename) Parameters.Clear();

                    this.filename = filename;

                    LastDirectory = Path.GetDirectoryName(filename);

                    // Any open plugin is shut down first, in this order: editor closed, processing
                    // stopped, mains off, buffers released, plugin closed.
                    if (PluginContext != null)
                    {

                        if (GUI.Control != null) (GUI.Control as Form).Close();
                        PluginContext.PluginCommandStub.StopProcess();
                        PluginContext.PluginCommandStub.MainsChanged(false);
                        inputBuffers = null;
                        outputBuffers = null;
                        inputMgr.Dispose();
                        inputMgr = null;
                        outputMgr.Dispose();
                        outputMgr = null;
                        PluginContext.PluginCommandStub.Close();
                        PluginContext = null;

                    }

                    // If the DLL cannot be opened as a plugin, PluginContext stays null, so
                    // Process and Trigger do nothing until a later load succeeds.
                    try
                    {
                        PluginContext = VstPluginContext.Create(filename, this);
                    }
                    catch (Exception)
                    {
                        base.Name = "VST Error";
                        return;
                    }

                    // Sample rate and block size are set before the buffers are built and before
                    // MainsChanged(true) and StartProcess switch the plugin on.
                    PluginContext.PluginCommandStub.Open();
                    PluginContext.PluginCommandStub.SetSampleRate((float)Container.SampleRate);


                    BlockSize = 1;
                    PluginContext.PluginCommandStub.SetBlockSize(BlockSize);
                    PluginContext.PluginCommandStub.SetProcessPrecision(VstProcessPrecision.Process32);
                    inputCount = PluginContext.PluginInfo.AudioInputCount;
                    outputCount = PluginContext.PluginInfo.AudioOutputCount;
                    RecreateInputs(inputCount);
                    RecreateOutputs(outputCount);

                    // get some information:
                    VSTVersion = PluginContext.PluginCommandStub.GetVstVersion();
                    VendorVersion = PluginContext.PluginCommandStub.GetVendorVersion();
                    VendorString = PluginContext.PluginCommandStub.GetVendorString();
                    ProductString = PluginContext.PluginCommandStub.GetProductString();

                    // One buffer per plugin channel, each BlockSize samples long; Process uses
                    // index 0 of each.
                    inputMgr = new VstAudioBufferManager(inputCount, BlockSize);
                    outputMgr = new VstAudioBufferManager(outputCount, BlockSize);

                    inputBuffers = inputMgr.ToArray();
                    outputBuffers = outputMgr.ToArray();

                    PluginContext.PluginCommandStub.MainsChanged(true);
                    PluginContext.PluginCommandStub.StartProcess();
                    int paramcount = PluginContext.PluginInfo.ParameterCount;



                    // The effect name becomes the module's Name, which KeyBoard.Source and
                    // VstPluginTypeConverter match against.
                    Name = PluginContext.PluginCommandStub.GetEffectName();
                    category = PluginContext.PluginCommandStub.GetCategory();

                    // this.filename was assigned just above, so this comparison always holds, and
                    // the choice rests on whether Parameters survived the clear, that is, whether
                    // the same file was reloaded. Otherwise the plugin's current values are read
                    // into Parameters in index order.
                    if (this.filename == filename && Parameters.Count > 0)
                    {
                        foreach (var p in Parameters)
                        {
                            PluginContext.PluginCommandStub.SetParameter(p.Index, p.Value);
                        }
                    }
                    else
                    {

                        for (int i = 0; i < paramcount; i++)
                        {
                            string text = PluginContext.PluginCommandStub.GetParameterDisplay(i);
                            string label = PluginContext.PluginCommandStub.GetParameterLabel(i);
                            string name = PluginContext.PluginCommandStub.GetParameterName(i);
                            float value = PluginContext.PluginCommandStub.GetParameter(i);
                            Parameters.Add(new VstParameter(i, name, value, text, label));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure during loading is reported in a message box rather than
                    // thrown.
                    MessageBox.Show(ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

        }




        /// <summary>
        /// Non-string states are queued as MIDI byte arrays for Process, and strings are menu
        /// commands; everything is ignored while no plugin is loaded.
        /// </summary>
        public override void Trigger(object state)
        {
            if (PluginContext == null) return;
            var s = state as String;

            if (s == null)
            {
                queue.Enqueue(state);
            }
            else
            {
                lock (GlobalLocker)
                {
                    switch (s)
                    {
                        case "Export parameters...":
                            {
                                var sfd = new SaveFileDialog();
                                sfd.Title = "Export settings";
                                sfd.Filter = "txt files|*.txt";
                                sfd.InitialDirectory = LastDirectory;
                                // Suggests the plugin's own file name as the export name.
                                sfd.FileName = Path.GetFileNameWithoutExtension(filename);

                                if (sfd.ShowDialog() == DialogResult.OK)
                                {
                                    ExportParameters(sfd.FileName);
                                }
                                break;
                            }
                        case "Import parameters...":
                            {
                                var ofd = new OpenFileDialog();
                                ofd.Title = "Import settings";
                                ofd.Filter = "txt files|*.txt";
                                ofd.InitialDirectory = LastDirectory;
                                if (ofd.ShowDialog() == DialogResult.OK)
                                {
                                    ImportParameters(ofd.FileName);
                                }
                                break;
                            }
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the plugin's live values rather than the Parameters list, one ToString line per
        /// parameter.
        /// </summary>
        public void ExportParameters(string filename)
        {
            using (StreamWriter sw = new StreamWriter(filename, false, System.Text.Encoding.Default))
            {
                for (int i = 0; i < PluginContext.PluginInfo.ParameterCount; i++)
                {
                    var name = PluginContext.PluginCommandStub.GetParameterName(i);
                    var value = PluginContext.PluginCommandStub.GetParameter(i);
                    var display = PluginContext.PluginCommandStub.GetParameterDisplay(i);
                    var label = PluginContext.PluginCommandStub.GetParameterLabel(i);
                    var p = new VstParameter(i, name, value, display, label);
                    sw.WriteLine(p.ToString());
                }
                sw.Close();
            }
        }

        /// <summary>
        /// Blank lines are skipped, and a line that fails to parse or apply is ignored so the
        /// remaining lines still load; values go straight to the plugin, not into Parameters.
        /// </summary>
        public void ImportParameters(string filename)
        {
            using (StreamReader sr = new StreamReader(filename, System.Text.Encoding.Default))
            {
                for (; ; )
                {
                    string s = sr.ReadLine();
                    if (s == null) break;
                    if (string.IsNullOrWhiteSpace(s)) continue;
                    try
                    {
                        var p = VstParameter.Parse(s);
                        PluginContext.PluginCommandStub.SetParameter(p.Index, p.Value);
                    }
                    catch { }



                }

                sr.Close();
            }
        }

        int prevframe = -1;
        /// <summary>
        /// Drops any MIDI still queued so it is not played after the reset.
        /// </summary>
        public override void Reset()
        {
            lock (GlobalLocker)
            {
                while (!queue.IsEmpty)
                {
                    object state;
                    queue.TryDequeue(out state);
                }
            }

            prevframe = -1;
        }
        /// <summary>
        /// Follows the same shutdown order as Load, with null checks so it can run with no plugin
        /// loaded or after a failed load.
        /// </summary>
        public override void Dispose()
        {
            if (PluginContext != null)
            {
                if (GUI.Control != null) (GUI.Control as Form).Close();

                if (PluginContext.PluginCommandStub != null)
                {
                    PluginContext.PluginCommandStub.StopProcess();
                    PluginContext.PluginCommandStub.MainsChanged(false);
                    PluginContext.PluginCommandStub.Close();
                }
                inputBuffers = null;
                outputBuffers = null;

                if (inputMgr != null)
                    inputMgr.Dispose();
                inputMgr = null;

                if (outputMgr != null)
                    outputMgr.Dispose();
                outputMgr = null;

                PluginContext = null;

            }
        }

        /// <summary>
        /// Without a plugin this acts as a file picker: it starts in LastDirectory, or in the
        /// 'vstpath' default when nothing has been loaded yet, and a chosen file is loaded through
        /// Filename. It returns false in that case even when the load succeeds.
        /// </summary>
        public override bool ShowDialog(object owner)
        {
            if (PluginContext == null)
            {
                var d = new OpenFileDialog();
                d.Title = "Select VST plugin: ";
                d.Filter = "VST plugin File (*.dll)|*.dll";

                string lastpath="";

                if (DefaultParameters.ContainsKey("vstpath")) lastpath=DefaultParameters["vstpath"];
                if (string.IsNullOrEmpty(LastDirectory))
                {

                    d.InitialDirectory = lastpath;
                }
                else
                {
                    d.InitialDirectory = LastDirectory;
                }

             

                if (d.ShowDialog() == DialogResult.OK)
                {
                    Filename = d.FileName;
                    
                }
                return false;
            }


            // With a plugin loaded, an open editor is brought forward, and a plugin without the
            // HasEditor flag gets only a message.
            if (GUI.Control != null)
            {
                (GUI.Control as Control).BringToFront();
                return true;
            }

       

            if ((PluginContext.PluginInfo.Flags & VstPluginFlags.HasEditor) == VstPluginFlags.None)
            {
                MessageBox.Show("This plugin does not have a dialog window.");
                return false;
            }
            // EditorFrame is shown modally with the plugin's command stub; GUI.Control marks it as
            // open for the check above.
            EditorFrame ef = new EditorFrame();
            GUI.Control = ef;
            ef.VSTModule = this;
            ef.PluginCommandStub = PluginContext.PluginCommandStub;
            ef.ShowDialog(owner as Form);
            return true;
        }
        
        /// <summary>
        /// Each call processes exactly one sample, and queued MIDI is sent before the audio so it
        /// takes effect in that same sample.
        /// </summary>
        public override void Process()
        {
            if (PluginContext == null) return;


            int offset = 0;

            //stage 1  - process incoming events:
            while (!queue.IsEmpty)
            {
                object state;
                if (queue.TryDequeue(out state))
                {
                    var m = (byte[])state;
                    // Every event carries delta 0, the only frame in a one-sample block; the cast
                    // assumes each queued state is a byte array.
                    var ev = new VstMidiEvent(offset, 0, 0, m, 0, 100, true);
                    VstEvents.Add(ev);
                }
            }

            // test, if there is any event:
            if (VstEvents.Count > 0)
            {
                var pcs = PluginContext.PluginCommandStub;
                VstEvent[] eventsarr = VstEvents.ToArray();

                ((IVstPluginCommands20)pcs).ProcessEvents(eventsarr);
                VstEvents.Clear();
            }
            // stage 2 - process samples:
            for (int i = 0; i < inputCount; i++)
            {
                // get a buffer:
                var map = inputBuffers[i];

                // Each input value becomes sample 0 of the matching plugin input.
                map[0] = (float)Input[i].Value;
            }
            // step 2.b - retrieve processed data:
            PluginContext.PluginCommandStub.ProcessReplacing(inputBuffers, outputBuffers);
            for (int i = 0; i < outputCount; i++)
            {
                var map = outputBuffers[i];


                Output[i].Value = map[0];
            }
        }



        /// <summary>
        /// Not serialized; Load rebuilds it from Filename.
        /// </summary>
        [Browsable(false)]
        [field: NonSerialized]
        public IVstPluginContext PluginContext { get; set; }

        #region IVstHostCommandStub Members

        /// <summary>
        /// Host callbacks the plugin may call. Most report no support or fixed values, while block
        /// size and sample rate come from this module and its container.
        /// </summary>
        public bool BeginEdit(int index)
        {
            return false;
        }

        public VstCanDoResult CanDo(string cando)
        {
            return default(VstCanDoResult);
        }

        public bool CloseFileSelector(VstFileSelect fileSelect)
        {
            return false;
        }

        public bool EndEdit(int index)
        {
            return false;
        }

        public VstAutomationStates GetAutomationState()
        {
            return VstAutomationStates.Off;
        }

        public int GetBlockSize()
        {
            return BlockSize;
        }

        public string GetDirectory()
        {
            return null;
        }

        public int GetInputLatency()
        {
            return 0;
        }

        public VstHostLanguage GetLanguage()
        {
            return VstHostLanguage.NotSupported;
        }

        public int GetOutputLatency()
        {
            return 0;
        }

        public VstProcessLevels GetProcessLevel()
        {
            return VstProcessLevels.Realtime;
        }

        public string GetProductString()
        {
            return "DSP Audio Processor";
        }

        public float GetSampleRate()
        {
            return (float)Container.SampleRate;
        }

        /// <summary>
        /// No transport or tempo information is given to the plugin.
        /// </summary>
        public VstTimeInfo GetTimeInfo(VstTimeInfoFlags filterFlags)
        {
            return null;
        }

        public string GetVendorString()
        {
            return "(c) 2024 Example Vendor";
        }

        public int GetVendorVersion()
        {
            return 1000;
        }

        public bool IoChanged()
        {
            return false;
        }

        public bool OpenFileSelector(VstFileSelect fileSelect)
        {
            return false;
        }

        public bool ProcessEvents(VstEvent[] events)
        {
            return false;
        }

        public bool SizeWindow(int width, int height)
        {
            return false;
        }
        #endregion

        #region IVstHostCommands20 Members

        public bool UpdateDisplay()
        {
            return false;
        }
        #endregion

        #region IVstHostCommands10 Members

        public int GetCurrentPluginID()
        {
            return this.PluginContext.PluginInfo.PluginID;
        }

        public int GetVersion()
        {
            return 1000;
        }

        public void ProcessIdle()
        {

        }

        /// <summary>
        /// The plugin reports a parameter change, for example from its editor, and the value is
        /// stored in Parameters so it is saved and reapplied on the next load; indexes past the end
        /// of the list are ignored.
        /// </summary>
        public void SetParameterAutomated(int index, float value)
        {

            if (Parameters == null) return;
            if (index >= Parameters.Count) return;
            Parameters[index].Value = value;
        }
        #endregion
    }
}
