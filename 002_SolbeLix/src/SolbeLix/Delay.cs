namespace SolbeLix
{
    /// <summary>
    /// A class for a unit sample delay circular buffer.
    /// </summary>
    public class Delay
    {
        /// <summary>
        /// The buffer holds MAXLENGTH + 1 slots, and the read index wraps over length positions.
        /// </summary>
        protected const int MAXLENGTH = 1000;

        private double[] buffer = new double[MAXLENGTH+1];

        private int idx;
        protected int length;

        public Delay()
        {
            
            for (int i = 0; i < MAXLENGTH+1; i++)
            {
                buffer[i] = 0;
            }
        }

        protected void increment()
        {
            lock (buffer) {
                // idx cycles from 0 to length - 1, the same ring that get and set wrap on.
                idx = (idx + 1) >= length ? 0 : (idx + 1);
            }
        }

        public virtual double pop()
        {
            // Reads length slots ahead of the write position, which is the oldest sample, giving a
            // delay of length samples.
            return get(length);
        }

        public void push(double value)
        {
            set(0, value);
            increment();
        }

        public double get(int index)
        {
            double val = 0;
            if (buffer != null)
            {
                lock (buffer)
                {
                    // Wraps by subtracting length, as increment does, so an offset of length
                    // reads slot idx, the oldest sample.
                    int aux = (idx + index) >= length ? (idx + index - length) : (index + idx);
                    val = buffer[aux];
                }
            }
            return val;
        }

        public void set(int index,double value)
        {
            if (buffer != null)
            {
                lock (buffer) {
                    int aux = (idx + index) >= length ? (idx + index - length) : (index + idx);
                    buffer[aux] = value;
                }
            }
        }

        public int Length
        {
            set
            {
                length = value;
                // The first length samples, as far as the old buffer reaches, are copied into a
                // fresh array of MAXLENGTH, or of length when that is larger; idx restarts at 0.
                lock (buffer)
                {
                    double[] tempbuffer = new double[System.Math.Max(MAXLENGTH, length)];
                    for (int i = 0; i < length && idx + i < buffer.Length; i++)
                        tempbuffer[i] = get(i);

                    buffer = tempbuffer;
                    idx = 0;
                }
                
            }
        }
    }
}
