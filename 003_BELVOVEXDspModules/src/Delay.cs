namespace BELVOVEX.Dsp.Modules
{
    using System;
    using Core;

    /// <summary>
    /// Delay line
    /// </summary>
    [Serializable]
    public class Delay : Module, IBuffer
    {
        /// <summary>
        /// Occurs if an exception of illegal buffer reading position is thrown
        /// </summary>
        [field: NonSerialized]
        public event EventHandler BufferOverrun;
        /// <summary>
        /// The delay line and its positions are rebuilt by Init after deserialization, so they are
        /// not stored.
        /// </summary>
        [NonSerialized]
        private double[] delayline;
        [NonSerialized]
        private int readpos;
        [NonSerialized]
        private int writepos;
        private int maxDelay = 48000;
        private int count = 1;

        /// <summary>
        /// Maximal delay time in samples
        /// </summary>
        public int MaxDelaySamples
        {
            get
            {
                return maxDelay;
            }
            set
            {
                lock (GlobalLocker)
                {
                    // At least one sample is kept so the buffer always has room for a zero-length
                    // delay.
                    maxDelay = Math.Max(1, value);
                    Init();
                }
            }
        }

        /// <summary>
        /// Number of inputs
        /// </summary>
        public int Count
        {
            get
            {
                return count;
            }
            set
            {
                lock (GlobalLocker)
                {
                    count = Math.Max(1, Math.Min(256, value));
                    Init();
                }
            }
        }

        /// <summary>
        /// Delay line
        /// </summary>
        public Delay()
            : base(3, 2)
        {
            CommentIn[0] = "L";
            CommentIn[1] = "R";
            CommentIn[2] = "dly";
            CommentOut[0] = "L";
            CommentOut[1] = "R";
            Input[2].Value = maxDelay;
            Init();
        }

        /// <summary>
        /// Inits internal buffers
        /// </summary>
        public override void Init()
        {
            // Needed after deserialization, where the buffer field comes back null.
            if (delayline == null)
            {
                // Frames are interleaved: each of the maxDelay + 1 slots holds count samples, so
                // maxDelay = 48000 and count = 2 gives 96002 doubles.
                delayline = new double[(maxDelay + 1) * count];
            }
            if (delayline.Length != (maxDelay + 1) * count)
            {
                // The positions belong to the old line.
                delayline = new double[(maxDelay + 1) * count];
                writepos = 0;
            }
            // The last input is always the delay control, so there are count + 1 inputs in total.
            if (Input.Length - 1 != count)
            {
                // An external wire on the delay input is saved before the inputs are rebuilt and
                // restored afterwards, so changing Count does not disconnect it.
                var dly = Input[Input.Length - 1];
                UnWireInput(Input.Length - 1);
                // The unwired delay value moves to the new last input; its old pin may become a
                // channel input.
                var dlyvalue = DefaultInput[Input.Length - 1].Value;
                DefaultInput[Input.Length - 1].Value = 0;
                RecreateInputs(count + 1);
                DefaultInput[Input.Length - 1].Value = dlyvalue;
                // The last input is the saved wire, or its own default pin when none was wired.
                Input[Input.Length - 1] = dly.Module != this ? dly : DefaultInput[Input.Length - 1];
                CommentIn[Input.Length - 1] = "dly";
                RecreateOutputs(count);
                switch (count)
                {
                    case 1:
                        CommentIn[0] = "in";
                        CommentOut[0] = "out";
                        break;

                    case 2:
                        CommentIn[0] = "L";
                        CommentIn[1] = "R";
                        CommentOut[0] = "L";
                        CommentOut[1] = "R";
                        break;

                    default:
                        for (int i = 0; i < count; i++)
                        {
                            CommentIn[i] = "";
                            CommentOut[i] = "";
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Resets delay line
        /// </summary>
        public override void Reset()
        {
            Array.Clear(delayline, 0, delayline.Length);
            readpos = 0;
            writepos = 0;
            base.Reset();
        }

        /// <summary>
        /// Signal processing procedure
        /// </summary>
        public override void Process()
        {
            // The delay is clamped to 0..MaxDelaySamples, so a bad control value cannot read past
            // the buffer. The cast truncates fractional delays.
            int delay = Math.Max(0, Math.Min(MaxDelaySamples, (int)Input[count].Value));
            // The delay is measured in frames, so it is scaled by count. Adding the length keeps
            // readpos non-negative, e.g. writepos 4, delay 3, count 2, length 10 gives 4.
            readpos = writepos - delay * count + delayline.Length;
            // BufferOverrun tells of a delay asked beyond MaxDelaySamples.
            if (readpos >= delayline.Length)
            {
                readpos %= delayline.Length;
                if (BufferOverrun != null && (int)Input[count].Value > MaxDelaySamples)
                {
                    BufferOverrun(this, EventArgs.Empty);
                }
            }

            // Write comes before read, so with zero delay each channel outputs its own current
            // sample.
            for (int i = 0; i < count; i++)
            {
                delayline[writepos++] = Input[i].Value; // Writing to the delay line

                Output[i].Value = delayline[readpos++]; // Reading feedforward output
                if (writepos == delayline.Length)
                {
                    writepos = 0;
                }

                if (readpos == delayline.Length)
                {
                    readpos = 0;
                }
            }
        }
    }
}
