/*
 * Decodes an audio file through the BASS library onto two output pins, one sample frame per
 * Process call. Load opens a decode-only stream, and Process pulls it in blocks of data_length
 * bytes and scales 16-bit integers to doubles. Position maps the stream's byte offset to a
 * percentage. Start and Stop only change the started flag, because the audio advances only as
 * Process is called. Init recreates the unsaved buffer and stream from Filename.
 */
using System;
using BELVOVEX.Dsp.Modules.Core;
using ManagedBass;

namespace BELVOVEX.Dsp.Modules {
    [Serializable]
    public class BassPlayer : WaveIn {
        /// <summary>
        /// Block size in bytes. It is a multiple of 4, so 16-bit stereo frames (4 bytes) and mono
        /// samples (2 bytes) never straddle a refill; 6720 bytes hold 1680 stereo frames.
        /// </summary>
        private const int data_length = 6720;

        public string Filename { get; private set; }

        /// <summary>
        /// Percent of the stream, 0..100. Setting clamps and seeks. Getting rounds to one decimal:
        /// 37.46 becomes 374.6, rounds to 375, and returns 37.5. With no stream, reads give 0 and
        /// writes are ignored.
        /// </summary>
        public decimal Position {
            set {
                if (channel != 0) {
                    lock (GlobalLocker) {
                        SetPosition(Math.Max(0, Math.Min(100, (double)value)));
                    }
                }
            }
            get {
                if (channel != 0) {
                    lock (GlobalLocker) {
                        return Math.Round((decimal)GetPosition() * 10) / 10;
                    }
                } else {
                    return 0;
                }
            }
        }

        [NonSerialized]
        bool bassinitialized = false;
        [NonSerialized]
        int channel;
        [NonSerialized]
        ChannelInfo channelInfo;
        [NonSerialized]
        long filelength;

        /// <summary>
        /// -1 means no stream is open; Load sets it to 0 and Process counts frames up from there.
        /// </summary>
        protected long buffer_index = -1;
        /// <summary>
        /// Starts at data_length so that the first Process call fills the block before reading from
        /// it.
        /// </summary>
        int data_index = data_length;
        /// <summary>
        /// Not saved with the module; Init allocates it again when it comes back null.
        /// </summary>
        [NonSerialized]
        byte[] data = new byte[data_length];

        public BassPlayer()
            : base(0, 2) {
            CommentOut[0] = "L";
            CommentOut[1] = "R";
            Init();
        }

        public override void Init() {
            if (data == null) {
                data = new byte[data_length];
            }
            BassInit();

            if (!string.IsNullOrEmpty(Filename)) Load(Filename);
            Reset();
        }

        /// <summary>
        /// Runs once per instance. A plugin that fails to load is skipped.
        /// </summary>
        void BassInit() {
            if (bassinitialized) { return; }
            Bass.Init(-1, -1);
            foreach (var addon in new[] { "bassflac.dll", "bass_ape.dll", "basswma.dll" }) {
                try {
                    Bass.PluginLoad(addon);
                } catch (Exception) {
                    // no problem
                }
            }
            bassinitialized = true;
        }

        public void Load(string filename) {
            // Any previous stream is freed first. The Decode flag means the stream yields data
            // only through ChannelGetData in Process.
            if (channel != 0) Bass.StreamFree(channel);
            channel = Bass.CreateStream(filename, 0, 0, BassFlags.Decode);
            // On failure the method returns without updating Filename or the stream info.
            if (channel == 0) return;
            Filename = filename;
            channelInfo = Bass.ChannelGetInfo(channel);
            filelength = Bass.ChannelGetLength(channel);
            buffer_index = 0;
            // Sets the host sample rate to the file's frequency, so one Process call consumes one
            // file frame.
            Container.SampleRate = (double)channelInfo.Frequency;
            Reset();
        }

        public void CloseFile() {
            if (channel != 0) Bass.StreamFree(channel);
            channel = 0;
            buffer_index = -1;
        }

        double GetPosition() {
            // Both values are in bytes, so position 441000 in a 1764000-byte stream gives 25.
            return Bass.ChannelGetPosition(channel) * 100d / filelength;
        }

        public void SetPosition(double percent) {
            Bass.ChannelSetPosition(channel, (long)(filelength * (percent / 100d)));
        }

        public override void Reset() {
            base.Reset();
            // data_index is kept, so the rest of the current block reads as silence until the next
            // refill.
            Array.Clear(data, 0, data.Length);
        }

        public override void Process() {
            if (data_index >= data_length) {
                // ChannelGetData returns the number of bytes read, or -1 on error. The negative
                // case is clamped to 0 and every byte past the filled part is zeroed, so the end
                // of the file plays as silence.
                var data_filled = Bass.ChannelGetData(channel, data, data.Length);
                data_filled = Math.Max(data_filled, 0);
                for (int i = data_filled; i < data.Length; i++) {
                    data[i] = 0;
                }
                data_index = 0;
            }

            Output[0].Value = 0;
            Output[1].Value = 0;

            // Only 16-bit mono or stereo is decoded, and a mono sample is copied to both pins. For
            // example, 16384 becomes 16384 / 32767 ≈ 0.5.
            if (buffer_index > -1) {
                switch (channelInfo.Resolution) {
                    case Resolution.Short: //16
                        switch (channelInfo.Channels) {
                            case 1:
                                Output[0].Value += BitConverter.ToInt16(data, data_index) / 32767d;
                                data_index += 2;
                                Output[1].Value = Output[0].Value;
                                break;
                            case 2:
                                Output[0].Value += BitConverter.ToInt16(data, data_index) / 32767d;
                                data_index += 2;
                                Output[1].Value += BitConverter.ToInt16(data, data_index) / 32767d;
                                data_index += 2;
                                break;
                        }
                        break;
                }

                buffer_index++;
            } else {
                started = false;
            }

        }

        /// <summary>
        /// Playback is driven by Process calls, so starting and stopping only change the flag.
        /// </summary>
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
