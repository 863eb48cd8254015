using System;
using System.CodeDom.Compiler;
using System.Numerics;
using System.Text;
using BELVOVEX.Dsp.Modules.Core;
using BELVOVEX.MathExtensions;
using Microsoft.CSharp;

namespace BELVOVEX.Dsp.Modules {
    [Serializable]
    public class CSCode : Module {
        int incount = 2;
        int outcount = 1;
        string text = @"[GLOBAL]

[INIT]

[RESET]

[PROCESS]
var x = Input[0];
var y = Input[1];

Output[0] = x+y;

";
        /// <summary>
        /// The script: [GLOBAL] members, and the bodies of [INIT], [RESET] and [PROCESS], which work
        /// on double[] Input and Output.
        /// </summary>
        public string Text {
            get { return text; }
            set {
                lock (GlobalLocker) {
                    // Compiled here, so a script that does not compile throws to the caller and the
                    // module keeps the text and the script it had.
                    var oldtext = text;
                    var oldscript = script;
                    text = value;
                    script = null;
                    try { Compile(); }
                    catch { text = oldtext; script = oldscript; throw; }
                }
            }
        }

        // The compiled script and the arrays it shares with the pins; compiled again after Import.
        [NonSerialized] object script;
        [NonSerialized] double[] scriptInput;
        [NonSerialized] double[] scriptOutput;
        [NonSerialized] Action scriptInit;
        [NonSerialized] Action scriptReset;
        [NonSerialized] Action scriptProcess;

        public int InCount {
            get { return incount; }
            set {
                lock (GlobalLocker) {
                    // Clamped to 1..256; Reset rebuilds the inputs to match, under the lock so
                    // processing never sees a half-built set.
                    incount = Math.Max(1, Math.Min(256, value));
                    Reset();
                }
            }
        }
        public int OutCount {
            get { return outcount; }
            set {
                lock (GlobalLocker) {
                    // Same 1..256 clamp as InCount, with Reset rebuilding the outputs.
                    outcount = Math.Max(1, Math.Min(256, value));
                    Reset();
                }
            }
        }

        public CSCode()
            : this(2) {
        }

        public CSCode(int count) : base(count, 1, "csharp") {
            incount = Math.Max(1, Math.Min(256, count));
            Scheme.Compact = true;
            Reset();
        }

        public override void Reset() {
            // Inputs and outputs are rebuilt only when the count differs, so connections survive a
            // plain reset.
            if (Input.Length != incount) RecreateInputs(incount);
            if (Output.Length != outcount) RecreateOutputs(outcount);
            base.Reset();
            Compile();
            scriptReset();
        }

        public override void Init() {
            if (!Compile()) scriptInit();
        }

        public override void Process() {
            for (int i = 0; i < incount; i++) scriptInput[i] = Input[i].Value;
            scriptProcess();
            for (int i = 0; i < outcount; i++) Output[i].Value = scriptOutput[i];
        }

        /// <summary>
        /// Builds the script class from the sections of the text when it is missing or the pin
        /// counts changed, and runs [INIT] on the new instance; false when nothing was built.
        /// Throws with the compiler's messages when the script does not compile.
        /// </summary>
        bool Compile() {
            if (script != null && scriptInput.Length == incount && scriptOutput.Length == outcount) return false;
            var sections = new StringBuilder[4];
            var names = new[] { "[GLOBAL]", "[INIT]", "[RESET]", "[PROCESS]" };
            int current = 0;
            for (int i = 0; i < sections.Length; i++) sections[i] = new StringBuilder();
            foreach (var line in text.Split('\n')) {
                int k = Array.IndexOf(names, line.Trim());
                if (k >= 0) current = k;
                else sections[current].AppendLine(line.TrimEnd('\r'));
            }
            string source = "using System;\nusing System.Numerics;\nusing BELVOVEX.MathExtensions;\n" +
                "public class Script {\npublic double[] Input;\npublic double[] Output;\n" + sections[0] +
                "\npublic void Init() {\n" + sections[1] + "\n}\npublic void Reset() {\n" + sections[2] +
                "\n}\npublic void Process() {\n" + sections[3] + "\n}\n}\n";
            var parameters = new CompilerParameters(new[] { "System.dll", "System.Numerics.dll", typeof(MathPlus).Assembly.Location });
            parameters.GenerateInMemory = true;
            CompilerResults results;
            using (var provider = new CSharpCodeProvider()) results = provider.CompileAssemblyFromSource(parameters, source);
            if (results.Errors.HasErrors) {
                var messages = new StringBuilder("The script does not compile:");
                foreach (CompilerError e in results.Errors) if (!e.IsWarning) messages.Append("\n").Append(e.ErrorText);
                throw new Exception(messages.ToString());
            }
            var type = results.CompiledAssembly.GetType("Script");
            script = Activator.CreateInstance(type);
            scriptInput = new double[incount];
            scriptOutput = new double[outcount];
            type.GetField("Input").SetValue(script, scriptInput);
            type.GetField("Output").SetValue(script, scriptOutput);
            scriptInit = (Action)Delegate.CreateDelegate(typeof(Action), script, "Init");
            scriptReset = (Action)Delegate.CreateDelegate(typeof(Action), script, "Reset");
            scriptProcess = (Action)Delegate.CreateDelegate(typeof(Action), script, "Process");
            scriptInit();
            return true;
        }

    }
}
