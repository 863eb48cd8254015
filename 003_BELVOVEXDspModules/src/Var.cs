namespace BELVOVEX.Dsp.Modules
{
    using System;
    using Core;

    /// <summary>
    /// Variable
    /// </summary>
    [Serializable]
    public class Var : Module, IVariable
    {
        /// <summary>
        /// The default
        /// </summary>
        public static Var Default = new Var("[Default]");

        /// <summary>
        /// Initializes a new instance of the <see cref="Var"/> class.
        /// </summary>
        public Var()
            : this("[var]")
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Var"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        public Var(string name)
            : base(0, 1, name)
        {
            Scheme.Compact = true;
        }

        /// <summary>
        /// Value of the variable
        /// </summary>
        public double Value { get; set; }

        /// <summary>
        /// Initial value of the variable
        /// </summary>
        public double InitialValue { get; set; }

        /// <summary>
        /// Name of the variable
        /// </summary>
        public new string Name
        {
            get
            {
                return base.Name;
            }
            set
            {
                base.Name = value;

                // Readers and writers bound to this variable are renamed too, so their labels stay
                // in step. Container must not be null here.
                foreach (Module m in Container)
                {
                    var rw = m as ReadWriteVar;
                    if (rw != null)
                    {
                        if (rw.var == this)
                        {
                            rw.Name = value;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resets variable to the initial value
        /// </summary>
        public override void Reset()
        {
            Value = InitialValue;
            Output[0].Value = Value;
        }

        /// <summary>
        /// Signal processing procedure
        /// </summary>
        public override void Process()
        {
            Output[0].Value = Value;
        }
    }
}
