/*
 * Filters input 0 through an IIR biquad whose frequency in Hz, Q and gain come from inputs 1 to 3
 * and are read on every sample. Process compares these values and the selected Filter with cached
 * copies, calls kernel.Calculate only when one of them differs, and then runs the sample through
 * biquad_processor. Reset forces a recalculation from the current inputs and clears the processor.
 * Init must have created both objects before Reset or Process runs, which is why the constructor
 * calls it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using BELVOVEX.Dsp.IIR;

namespace BELVOVEX.Dsp.Modules
{
    [Serializable]
    public class BiQuadFilter : Core.Module
    {
        BiQuadKernel kernel;

        BiQuadProcessor biquad_processor;

        /// <summary>
        /// These hold the last parameters given to kernel.Calculate. They are compared with exact
        /// equality, so any change, however small, causes a recalculation.
        /// </summary>
        double prev_freq;
        double prev_Q;
        double prev_gain;

        FilterType filter;

        public FilterType Filter
        {
            get
            {
                return filter;
            }
            set
            {
                filter = value;
                // The module's name follows the filter type, for example "LP".
                Name = value.ToString();
            }
        }

        public BiQuadFilter() : this(FilterType.LP) { }

        /// <summary>
        /// This starts as a different type from the default LP, so a Process call before any Reset
        /// still calculates the coefficients once.
        /// </summary>
        FilterType prev_filter = FilterType.AllPass;

        public BiQuadFilter( FilterType filter ) : base( 4, 1, null )
        {
            CommentIn[ 0 ] = "in";
            CommentIn[ 1 ] = "Hz";
            CommentIn[ 2 ] = "Q";
            CommentIn[ 3 ] = "Gain";
            CommentOut[ 0 ] = "out";

            Filter = filter;
            this[ "Hz" ] = 1000;
            this[ "Q" ] = 1;

            Init();

        }

        public override void Init()
        {
            kernel = new BiQuadKernel();
            biquad_processor = new BiQuadProcessor( kernel );
        }

        public override void Reset()
        {
            prev_filter = Filter;
            prev_freq = Input[ 1 ].Value;
            prev_Q = Input[ 2 ].Value;
            prev_gain = Input[ 3 ].Value;
            // The container's sample rate is read here, so the module must already be placed in a
            // container when Reset runs.
            kernel.Calculate( Filter, Container.SampleRate, prev_freq, prev_Q, prev_gain );
            biquad_processor.Reset();
        }

        public override void Process()
        {
            double h = Input[ 1 ].Value;
            double q = Input[ 2 ].Value;
            double g = Input[ 3 ].Value;

            if ( prev_filter != Filter || h != prev_freq || prev_Q != q || prev_gain != g )
            {
                prev_filter = Filter;
                prev_freq = h;
                prev_Q = q;
                prev_gain = g;

                kernel.Calculate( Filter, Container.SampleRate, h, q, g );
            }

            Output[ 0 ].Value = biquad_processor.Process( Input[ 0 ].Value );
        }
    }


}
