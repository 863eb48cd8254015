/*
 * Bends x through an exponential curve scaled so that x=-1 maps to -1 and x=1 maps to 1. The
 * factor k sets the bend; for example, k=1 and x=0 give about -0.462.
 */
using System;

namespace BELVOVEX.Dsp.Modules
{
    [Serializable]
    public class ExpCurve : Core.Module
    {
        public ExpCurve()
            : base( 2, 1, null )
        {
            CommentIn[ 0 ] = "x";
            CommentIn[ 1 ] = "factor";
        }
        public override void Process()
        {
            double x = Input[ 0 ].Value;
            double k = Input[ 1 ].Value;
            // With k at 0 the formula would be 0/0, so x passes through unchanged.
            if ( k == 0 )
            {
                Output[ 0 ].Value = x;
                return;
            }

            Output[ 0 ].Value = -1 + 2 * ( Math.Exp( k * x ) - Math.Exp( -k ) ) / ( Math.Exp( k ) - Math.Exp( -k ) );
        }

    }
}
