using System;

namespace SolbeLix
{
    /// <summary>
    /// A class for a non-interpolating delay-line.
    /// </summary>
    public class DelayN : Filter
    {
        /// <summary>
        /// Same ring layout as Delay: MAXLENGTH + 1 slots, with the index wrapping over length.
        /// </summary>
        protected const int MAXLENGTH = 1000;

        private double[] buffer = new double[MAXLENGTH + 1];

        private int idx;
        protected int length;

        public DelayN()
        {

            for (int i = 0; i < MAXLENGTH + 1; i++)
            {
                buffer[i] = 0;
            }
        }

        public void increment()
        {
            lock (buffer)
            {
                idx = (idx + 1) >= length ? 0 : (idx + 1);
            }
        }

        public override double tick(double input)
        {
            // Reads before writing, so output lags input by length samples and a zero length still
            // returns the previous input.
            double ret = pop();
            push(input * gain);
            return ret;
        }


        public virtual double pop()
        {
           // The oldest sample in the ring.
           return tapOut(length);
        }

        public  void push(double value)
        {
            tapIn(0,value);
            increment();
        }

        /// <summary>
        /// Returns the value at a given index.
        /// </summary>
        /// <param name="index">Index of a delay line sample.</param>
        public double tapOut(int index)
        {
            double val = 0;
            if (buffer != null)
            {
                lock (buffer)
                {
                    // Valid for index from 0 to length; offsets beyond that are not wrapped a
                    // second time.
                    int aux = (idx + index) >= length ? (idx + index - length) : (index + idx);
                    val = buffer[aux];
                }
            }
            return val;
        }
        
        /// <summary>
        /// Writes a value to a given index.
        /// </summary>
        /// <param name="index">Index of a delay line sample.</param>
        public void tapIn(int index, double value)
        {
            if (buffer != null)
            {
                lock (buffer)
                {
                    int aux = (idx + index) >= length ? (idx + index - length) : (index + idx);
                    buffer[aux] = value;
                }
            }
        }

        public virtual double Delay
        {
            get
            {
                return length;
            }

            set
            {
                // Fractional delays are truncated here; DelayL and DelayA recover the fraction.
                length = (int)Math.Floor(value);
                lock (buffer)
                {
                    // Existing content is copied in read order, so the delayed signal survives
                    // a resize with idx reset to 0, as far as the old buffer reaches. Lengths of
                    // MAXLENGTH or more get a buffer of their own size.
                    double[] tempbuffer = new double[Math.Max(MAXLENGTH, length)];
                    for (int i = 0; i < length && idx + i < buffer.Length; i++)
                        tempbuffer[i] = tapOut(i);

                    buffer = tempbuffer;
                    idx = 0;
                }

            }
        }
    }
}
