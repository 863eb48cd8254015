/*
 * Multiplies an input by a one-shot decaying gain. Trigger loads the countdown with the sample
 * count that Reset computed from input 1, given in seconds. Each Process then decrements the count
 * and scales input 0 by the chosen shape of current/duration, and it outputs 0 once the count is
 * zero. Reset must run before Trigger; otherwise duration is still 0 and a trigger produces
 * nothing.
 */
using BELVOVEX.Dsp.Modules.Core;
using System;
using System.ComponentModel;

namespace BELVOVEX.Dsp.Modules
{
    [Serializable]
    public class Envelope : Module
    {
        public long duration;
        public long current;

        [Category( "Envelope" )]
        public EnvelopeShape Shape
        {
            get
            {
                return shape;
            }
            set
            {
                // The shape function is replaced under GlobalLocker. A value outside the four
                // cases leaves the previous function in place.
                lock ( GlobalLocker )
                {
                    shape = value;

                    switch ( value )
                    {
                        case EnvelopeShape.Rect:
                            shapefunc = new RectShape();
                            break;
                        case EnvelopeShape.HalfTriangle:
                            shapefunc = new HalfTriangleShape();
                            break;
                        case EnvelopeShape.HalfCircular:
                            shapefunc = new HalfCircularShape();
                            break;
                        case EnvelopeShape.Cubic:
                            shapefunc = new CubicShape();
                            break;
                    }
                }
            }
        }

        private EnvelopeShape shape;

        public double value = 1;

        [Serializable]
        public enum EnvelopeShape
        {

            Rect,

            HalfTriangle,

            HalfCircular,

            Cubic
        }

        private interface IShape
        { double this[ double x, double k = 0 ]{ get; } }

        [Serializable]
        public class RectShape : IShape
        {
            public double this[ double x, double k = 0.0 ]
            {
                get
                {
                    return 1;
                }
            }
        }

        [Serializable]
        public class HalfTriangleShape : IShape
        {
            public double this[ double x, double k = 0.0 ]
            {
                get
                {
                    return x;
                }
            }
        }

        [Serializable]
        public class HalfCircularShape : IShape
        {
            public double this[ double x, double k = 0.0 ]
            {
                get
                {
                    // This stays near 1 longer than the linear shape: x=0.25 still gives 0.5.
                    return Math.Sqrt( x );
                }
            }
        }

        [Serializable]
        public class CubicShape : IShape
        {
            public double this[ double x, double k = 0.0 ]
            {
                get
                {
                    // This gives 1 at x=1 and 0 at x=0, and x=0.5 gives 0.6875. The slope is zero
                    // at x=1, so the decay starts flat and gets steeper toward the end.
                    return 0.5 * ( 3 * x - x * x * x );
                }
            }
        }

        IShape shapefunc = new RectShape();

        public Envelope()
            : base( 2, 1, null )

        {
            CommentIn[ 0 ] = "in";
            CommentIn[ 1 ] = "duration, sec";
            CommentOut[ 0 ] = "out";
            Input[ 0 ].Value = 1;
            Input[ 1 ].Value = 1;
        }

        public override void Reset()
        {
            // The cast truncates to whole samples; for example, 0.5 s at 44100 Hz gives 22050.
            duration = (long)( Container.SampleRate * Input[ 1 ].Value );
            current = 0;
            value = 1;

        }

        public override void Process()
        {
            if ( current <= 0 )
            {
                Output[ 0 ].Value = 0;
                return;
            }
            current--;
            // After a trigger, x runs from (duration-1)/duration down to 0, so the last active
            // sample uses the shape's value at zero.
            double x = (double)current / (double)duration;
            double c = shapefunc[ x ];
            Output[ 0 ].Value = Input[ 0 ].Value * c;
        }

        public override void Trigger( object state = null )
        {
            // Triggering again during a decay restarts it at full length.
            current = duration;
        }
    }

}
