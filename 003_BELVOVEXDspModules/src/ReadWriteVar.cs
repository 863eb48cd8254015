/*
 * Pass-through module that stores its input in a Var chosen by name from the same container and
 * outputs that Var's value, so other modules reading the Var see what passes here. Reset does the
 * same write as Process. That write replaces the initial value the Var restored, if the Var reset
 * earlier.
 */
namespace BELVOVEX.Dsp.Modules
{
    using System;
    using System.ComponentModel;
    using Core;

    /// <summary>
    /// Variable read/write
    /// </summary>
    [Serializable]
    [TypeConverter(typeof(PropertySorter))]
    public class ReadWriteVar : Module, IVariable
    {
        /// <summary>
        /// The variable information
        /// </summary>
        [Browsable(false)]
        public Var var { get; private set; }

        /// <summary>
        /// Name of the output variable
        /// </summary>
        [RefreshProperties(System.ComponentModel.RefreshProperties.All)]
        [TypeConverter(typeof(VarTypeConverter))]
        public string Source
        {
            get
            {
                return this.var.Name;
            }
            set
            {
                lock (GlobalLocker)
                {
                    Var v = null;
                    // Scans the container for a Var with exactly this name; on a match, this
                    // module takes that Var's name as its own.
                    foreach (Module m in Container)
                    {
                        v = m as Var;
                        if (v != null)
                        {
                            if (v.Name == value)
                            {
                                this.var = v;
                                Name = this.var.Name;
                                return;
                            }
                        }
                    }
                    // v holds the last module tested, so Var.Default is set only when that module
                    // is not a Var. Otherwise an unmatched name leaves the current var in place.
                    if (v == null)
                    {
                        this.var = Var.Default;
                    }
                }
            }
        }

        /// <summary>
        /// Variable write
        /// </summary>
        public ReadWriteVar()
            : this(null)
        {
        }

        /// <summary>
        /// Variable write
        /// </summary>
        /// <param name="var">The variable.</param>
        public ReadWriteVar(Var var)
            : base(1, 1, "R/W")
        {
            if (var == null)
            {
                // Var.Default is one static instance, so every module built without a Var shares
                // it.
                this.var = Var.Default;
            }
            else
            {
                this.var = var;
            }
            Scheme.Compact = true;
        }

        /// <summary>
        /// Resets variable to the initial value
        /// </summary>
        public override void Reset()
        {
            // Same write as Process, so after a reset the output already shows the input.
            this.var.Value = Input[0].Value;
            Output[0].Value = this.var.Value;
        }

        /// <summary>
        /// Signal processing procedure
        /// </summary>
        public override void Process()
        {
            this.var.Value = Input[0].Value;
            Output[0].Value = this.var.Value;
        }
    }
}
