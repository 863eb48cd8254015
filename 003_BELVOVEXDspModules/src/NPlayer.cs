/*
 * Plays an audio file through NAudio's AudioFileReader onto the L and R pins. Load replaces the
 * reader. Start and Stop only change the started flag, since reading advances only when Process
 * runs.
 */
using System;
using BELVOVEX.Dsp.Modules.Core;
using NAudio.Wave;

namespace BELVOVEX.Dsp.Modules {
    [Serializable]
    public class NPlayer : WaveIn {
        public string filename;
        [NonSerialized] AudioFileReader file;
        float[] buffer = new float[2];

        public NPlayer() : base(0, 2) {
            CommentOut[0] = "L";
            CommentOut[1] = "R";
        }

        /// <summary>
        /// Reads two floats per call, which is one frame of a two-channel file.
        /// </summary>
        public override void Process() {
            // At the end of the file the output falls silent.
            if (file.Read(buffer, 0, 2) < 2)
                buffer[0] = buffer[1] = 0;
            Output[0].Value = buffer[0];
            Output[1].Value = buffer[1];
        }

        /// <summary>
        /// The reader is not saved with the module; a loaded player opens its file again.
        /// </summary>
        public override void Init() {
            if (!string.IsNullOrEmpty(filename))
                Load(filename);
        }
        /// <summary>
        /// The previous reader is disposed before the new one opens. filename is stored first, so
        /// if opening throws, Init still has the new name to retry.
        /// </summary>
        public void Load(string filename) {
            this.filename = filename;
            if (file != null) {
                file.Dispose();
                file = null;
            }
            file = new AudioFileReader(filename);
        }

        /// <summary>
        /// Length and Position are in bytes, so 50 percent of a 1000000-byte file seeks to byte
        /// 500000.
        /// </summary>
        public void SetPosition(double percent) {
            double L = file.Length;
            file.Position = (long)(L * percent / 100d);
        }

        public override bool Start() {
            started = true;
            return started;
        }

        public override void Stop(bool wait = true) {
            started = false;
            OnStopped(false);
        }
    }
}
