/*
 * Holds two linear gain ramps with the same logic: mono Fade and two-channel FadeStereo. Reset
 * turns the duration input in milliseconds into a sample count and puts the counter at the ramp's
 * start. Each Process moves the counter one sample toward the end, clamps it there, and multiplies
 * the inputs by current/duration. A fade-in counts from 0 up to duration and a fade-out from
 * duration down to 0. InFade tells whether the last step was still inside the ramp.
 */
using BELVOVEX.Dsp.Modules.Core;
using System;
using System.ComponentModel;

namespace BELVOVEX.Dsp.Modules
{
    [Serializable]
    public class Fade : Module
    {
        public long duration;
        public long current;

        bool infade;
        public bool FadeOut;
        double x;

        [Browsable( false )]
        public double Position
        {
            get { return x; }
        }
        [Browsable( false )]
        public bool InFade
        {
            get { return infade; }
        }

        public Fade() : this( false ) { }
        public Fade( bool fadeout )
            : base( 2, 1, null )
        {
            CommentIn[ 0 ] = "in";
            CommentIn[ 1 ] = "dur, ms";
            CommentOut[ 0 ] = "out";
            Input[ 1 ].Value = 3;
            FadeOut = fadeout;
        }

        public override void Reset()
        {
            // With the default 3 ms at 48000 Hz, this gives 144 samples.
            duration = (long)( Container.SampleRate * Input[ 1 ].Value / 1000.0 );
            if ( FadeOut )
            {
                current = duration;
            }
            else
            {
                current = 0;
            }
        }

        public override void Process()
        {
            if ( FadeOut )
            {
                // The first sample after Reset is already below full gain, for example 143/144.
                current--;
                // Reaching exactly 0 still counts as fading. Only the next sample, which would go
                // to -1, is clamped and clears infade.
                if ( current < 0 )
                {
                    current = 0;
                    infade = false;
                }
                else
                {
                    infade = true;
                }
            }
            else
            {
                current++;
                if ( current > duration )
                {
                    current = duration;
                    infade = false;
                }
                else
                {
                    infade = true;
                }
            }
            // The gain is stored in x so that Position can report it.
            x = (double)current / (double)duration;
            double uu = x;
            Output[ 0 ].Value = Input[ 0 ].Value * uu;
        }

        public override void Trigger( object state = null )
        {
            // For a fade-in this jumps straight to the end, which is full gain. For a fade-out it
            // restarts the fade from full gain.
            current = duration;
        }
    }
    [Serializable]
    public class FadeStereo : Module
    {
        public long duration;
        public long current;

        bool infade;
        public bool FadeOut;
        double x;

        public double Position
        {
            get { return x; }
        }
        public bool InFade
        {
            get { return infade; }
        }

        public FadeStereo()
            : this( false )
        { }
        public FadeStereo( bool fadeout )
            : base( 3, 2, null )
        {
            CommentIn[ 0 ] = "L";
            CommentIn[ 1 ] = "R";
            CommentIn[ 2 ] = "dur, ms";
            CommentOut[ 0 ] = "L";
            CommentOut[ 1 ] = "R";
            Input[ 2 ].Value = 3;
            FadeOut = fadeout;
        }

        public override void Reset()
        {
            // Input 2 holds the duration here, because inputs 0 and 1 are the two channels.
            duration = (long)( Container.SampleRate * Input[ 2 ].Value / 1000.0 );
            if ( FadeOut )
            {
                current = duration;
            }
            else
            {
                current = 0;
            }
        }

        public override void Process()
        {
            if ( FadeOut )
            {
                current--;
                if ( current < 0 )
                {
                    current = 0;
                    infade = false;
                }
                else
                {
                    infade = true;
                }
            }
            else
            {
                current++;
                if ( current > duration )
                {
                    current = duration;
                    infade = false;
                }
                else
                {
                    infade = true;
                }
            }
            x = (double)current / (double)duration;
            // Both channels use one shared gain, so their balance is kept during the fade.
            double uu = x;
            Output[ 0 ].Value = Input[ 0 ].Value * uu;
            Output[ 1 ].Value = Input[ 1 ].Value * uu;
        }

        public override void Trigger( object state = null )
        {
            current = duration;
        }


    }
}
