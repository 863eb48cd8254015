namespace BELVOVEX.Dsp.Modules
{
    using System;
    using Core;

    /// <summary>
    /// Adder. Performs the addition of the input variables
    /// </summary>
    [Serializable]
    public class Add : Module
    {
        private int count = 2;

        /// <summary>
        /// Gets or sets the number of the inputs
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
                    // The input count is applied in Reset, not Init. Reset rebuilds the inputs
                    // only when the count differs.
                    Reset();
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Add"/> class.
        /// </summary>
        public Add()
            : this(2)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Add"/> class.
        /// </summary>
        /// <param name="count">The count of inputs.</param>
        public Add(int count)
            : base(count, 1, "+")
        {
            // At least one input is kept because Process reads Input[0] without checking.
            this.count = Math.Max(1, Math.Min(256, count));
            Scheme.Compact = true;
            Reset();
        }

        /// <summary>
        /// Resets this module and its settings
        /// </summary>
        public override void Reset()
        {
            if (Input.Length != count)
            {
                RecreateInputs(count);
            }

            base.Reset();
        }

        /// <summary>
        /// Signal processing procedure
        /// </summary>
        public override void Process()
        {
            // The loop runs over Input.Length, not count, so it matches the ports that actually
            // exist.
            double res = Input[0].Value;
            for (int i = 1; i < Input.Length; i++)
            {
                res += Input[i].Value;
            }

            Output[0].Value = res;
        }
    }

    /// <summary>
    /// Divider. Divides the first input by the second one
    /// </summary>
    [Serializable]
    public class Div : Module
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Div"/> class.
        /// </summary>
        public Div()
            : base(2, 1, "/")
        {
            // Both inputs default to 1, so an unwired divider outputs 1 rather than 0/0.
            Input[0].Value = 1;
            Input[1].Value = 1;
            Scheme.Compact = true;
        }

        /// <summary>
        /// Signal processing procedure
        /// </summary>
        public override void Process()
        {
            // Division by zero follows IEEE rules and gives infinity or NaN.
            Output[0].Value = Input[0].Value / Input[1].Value;
        }
    }

    /// <summary>
    /// MID/SID conversion matrix
    /// </summary>
    [Serializable]
    public class MSMatrix : Module
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MSMatrix"/> class.
        /// </summary>
        public MSMatrix()
            : base(2, 2)
        {
            CommentIn[0] = "L";
            CommentIn[1] = "R";
            CommentOut[0] = "M";
            CommentOut[1] = "S";
        }

        /// <summary>
        /// Performs the MID/SID transformation
        /// </summary>
        public override void Process()
        {
            // The 0.5 scaling means L = M + S and R = M - S recover the input.
            Output[0].Value = 0.5 * (Input[0].Value + Input[1].Value);
            Output[1].Value = 0.5 * (Input[0].Value - Input[1].Value);
        }
    }

    /// <summary>
    /// Multiplier. Performs the multiplication of the input variables
    /// </summary>
    [Serializable]
    public class Mul : Module
    {
        private int count = 2;

        /// <summary>
        /// Initializes a new instance of the <see cref="Mul"/> class.
        /// </summary>
        public Mul()
            : this(2)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Mul"/> class.
        /// </summary>
        /// <param name="count">The count.</param>
        public Mul(int count = 2)
            : base(count, 1, "*")
        {
            // Here at least two inputs are kept, unlike Add.
            this.count = Math.Max(2, Math.Min(256, count));
            Scheme.Compact = true;
            Init();
        }

        /// <summary>
        /// Gets or sets the number of the inputs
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
                    count = Math.Max(2, Math.Min(256, value));
                    Init();
                }
            }
        }

        /// <summary>
        /// Inits internal buffers
        /// </summary>
        public override void Init()
        {
            if (Input.Length != count)
            {
                RecreateInputs(count);
            }
            for (int i = 0; i < Input.Length; i++)
            {
                // Only unwired inputs, whose source is the module itself, are set to 1, the
                // product's identity. Values from wired inputs are left alone.
                if (Input[i].Module == this)
                {
                    Input[i].Value = 1;
                }
            }
            Reset();
        }

        /// <summary>
        /// Signal processing procedure
        /// </summary>
        public override void Process()
        {
            // The product starts from 1, so the product of no inputs would be 1.
            double res = 1;
            for (int i = 0; i < Input.Length; i++)
            {
                res *= Input[i].Value;
            }

            Output[0].Value = res;
        }
    }
}
