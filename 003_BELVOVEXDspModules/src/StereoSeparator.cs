/*
 * Splits a stereo signal in the frequency domain into a shared centre and the left and right
 * remainders. Process passes each sample pair to an OverlapSequence, which calls Os_Plugin on full
 * blocks. The plugin Hartley-transforms both channels, builds a centre spectrum bin by bin from
 * the weaker channel's magnitude, and back-transforms it into the one output buffer. Process then
 * outputs the centre, the os.DelayValues samples minus the centre, and those samples unchanged;
 * output 5 carries the block size. Changing Size or Overlap rebuilds both objects through Init,
 * which drops any buffered audio.
 */
using BELVOVEX.Dsp.FFT;
using System;
using System.ComponentModel;
using System.Linq;
using System.Numerics;

namespace BELVOVEX.Dsp.Modules
{
    [Serializable]
    public class StereoSeparator : Core.Module
    {
        int size = 1024 * 8;

        int overlap = 8;

        [NonSerialized]
        OverlapSequence os;

        [NonSerialized]
        Hartley ht;

        public StereoSeparator()
            : base( 2, 6, "Stereo Separator" )
        {
            CommentIn[ 0 ] = "L";
            CommentIn[ 1 ] = "R";
            CommentOut[ 0 ] = "L";
            CommentOut[ 1 ] = "R";
            CommentOut[ 2 ] = "C";
            CommentOut[ 3 ] = "srcL";
            CommentOut[ 4 ] = "srcR";
            CommentOut[ 5 ] = "dly";

            Init();
        }

        [TypeConverter( typeof( SoftPowerOf2TypeConverter ) )]
        public int Size
        {
            get
            {
                return size;
            }
            set
            {
                lock ( GlobalLocker )
                {
                    // The size is clamped to between 64 and 4194304 samples.
                    size = Math.Max( 64, Math.Min( 4 * 1048576, value ) );
                    Init();
                }
            }
        }

        public int Overlap
        {
            get
            {
                return overlap;
            }
            set
            {
                lock ( GlobalLocker )
                {
                    // The overlap is clamped to between 3 and 256.
                    overlap = Math.Max( 3, Math.Min( 256, value ) );
                    Init();
                }
            }
        }

        public override void Init()
        {
            // There are two input buffers and one output buffer, matching the two channels that
            // Os_Plugin reads and the centre it writes.
            os = new OverlapSequence( size, overlap, 2, 1 );
            os.ProcessBuffers = Os_Plugin;
            // will work with full buffer
            ht = new Hartley( os.FullSize );
            Output[ 5 ].Value = size;
        }

        public override void Reset()
        {
            os.Clear();
        }

        public override void Process()
        {
            os.InputValues[ 0 ] = Input[ 0 ].Value;
            os.InputValues[ 1 ] = Input[ 1 ].Value;
            os.Process();
            double v0 = os.OutputValues[ 0 ];
            double v1 = os.DelayValues[ 0 ];
            double v2 = os.DelayValues[ 1 ];
            Output[ 0 ].Value = v1 - v0;
            Output[ 1 ].Value = v2 - v0;
            Output[ 2 ].Value = v0;
            Output[ 3 ].Value = v1;
            Output[ 4 ].Value = v2;
        }

        private void Os_Plugin( double[][] InBuffers, double[][] OutBuffers, int Size, int FullSize )
        {
            double[] InL = InBuffers[ 0 ];
            double[] InR = InBuffers[ 1 ];
            double[] OutV = OutBuffers[ 0 ];

            ht.Transform( InL, true );
            ht.Transform( InR, true );

            int N = InL.Length;
            // Hartley bin k pairs with bin N-k, and the root of the sum of their squares follows
            // that frequency's magnitude. Bins 0 and N/2 pair with themselves, so both writes
            // below go to the same slot with equal values.
            for ( int k = 0; k <= N / 2; k++ )
            {
                double xl = InL[ k ];
                double xr = InR[ k ];
                double yl = xl;
                double yr = xr;
                if ( k > 0 )
                {
                    yl = InL[ N - k ];
                    yr = InR[ N - k ];
                }

                double ss1 = Math.Sqrt( xl * xl + yl * yl );
                double ss2 = Math.Sqrt( xr * xr + yr * yr );
                double ssmin = Math.Min( ss1, ss2 );

                double xc;
                double yc;
                // The weaker channel's vector is averaged with the stronger channel's direction
                // scaled to the weaker magnitude. For example, with L=(0.6,0.8) and R=(2,0), ssmin
                // is 1, the direction is (1,0) and the centre is (0.8,0.4).
                if ( ss1 < ss2 )
                {
                    double ux = 0;
                    double uy = 0;
                    // A zero magnitude leaves the direction at zero instead of dividing by zero.
                    if ( ss2 != 0 )
                    {
                        ux = xr / ss2;
                        uy = yr / ss2;
                    }
                    xc = ( xl + ux * ssmin ) * 0.5;
                    yc = ( yl + uy * ssmin ) * 0.5;
                }
                else
                {
                    double ux = 0;
                    double uy = 0;
                    if ( ss1 != 0 )
                    {
                        ux = xl / ss1;
                        uy = yl / ss1;
                    }
                    xc = ( xr + ux * ssmin ) * 0.5;
                    yc = ( yr + uy * ssmin ) * 0.5;
                }

                OutV[ k ] = xc;
                if ( k > 0 )
                {
                    OutV[ N - k ] = yc;
                }
            }
            ht.BackTransform( OutV );
        }
    }
}
