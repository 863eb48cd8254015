/*
 * One-bit quantiser with noise-shaping feedback. On each sample, the output decided on the
 * previous sample is fed back into a chain of accumulators chosen by order. The sign of the
 * result, plus input 1 scaled by DitherLevel, becomes the new output. Orders 1, 2 and 4 subtract
 * the output at every integrator stage. Orders 3, 5, 7 and 9 run an integrator chain fed by the
 * previous input and sum all its states with the current input. The states persist between calls
 * until Reset or an order change.
 */
using System;
using System.Diagnostics;

namespace BELVOVEX.Dsp.Modules
{
    /// <summary>
    /// Sigma-delta modulator
    /// </summary>
    [Serializable]
    public class SDM : Core.Module
    {       
        public int order
        {
            get
            {
                return _order;
            }
            set
            {                                
                _order = value;
                // Changing the order clears all state, because accumulators built for one
                // structure do not apply to another.
                Reset();
            }
        }
        
        /// <summary>
        /// Accumulator states shared by the orders; each order uses a leading subset of them.
        /// </summary>
        double s0 = 0; double s1 = 0; double s2 = 0; double s3 = 0; double s4 = 0; double s5 = 0; double s6 = 0; double s7 = 0; double s8 = 0; double s9 = 0;
        int _order = 1;        
        double final = 0;
        double src0 = 0;

        public bool Mode { get; set; }
        public double DitherLevel { get; set; } = 0.00000001;

        public SDM() : base(2, 1)
        {
            Description = "Сигма-дельта модулятор";
            CommentIn[0] = "in";
            CommentIn[1] = "noise";
            Input[1].Value = 0;                  

        }

        public override void Reset()
        {
            s0 = 0;
            s1 = 0;
            s2 = 0;
            s3 = 0;
            s4 = 0;
            s5 = 0;
            s6 = 0;
            s7 = 0;
            s8 = 0;
            s9 = 0;
            final = 0;
            src0 = 0;
            base.Reset();
        }

        public override void Process()
        {
            double NTF = 0;

            var i0 = Input[0].Value;
            // Still holds the output decided on the previous call; reading it before it is
            // overwritten closes the feedback loop.
            var o0 = Output[0].Value;
            var d1 = DitherLevel * Input[1].Value;

            switch (_order)
            {
                case 0:
                    // Math.Sign yields −1, 0 or +1, with 0 only for an argument of exactly zero.
                    final = Math.Sign(i0 + d1);
                    break;                
                case 1:
                    // Order 1 with input 0.5 and no dither: s0 goes 0.5, 0, 0.5, 0, … and the
                    // output goes 1, 0, 1, 0, …, averaging 0.5.
                    s0 = s0 + (i0 - o0);
                    final = Math.Sign(s0 + d1);
                    break;                
                case 2:
                    s0 = i0 - o0;
                    s1 = s1 + s0;                    
                    s2 = s1 - o0;
                    s3 = s3 + s2;
                    final = Math.Sign(s3 + d1);
                    break;
                // Case 4 has three accumulating stages (s1, s3, s5), with the output subtracted
                // before each one.
                case 4:
                    s0 = i0 - o0;
                    s1 = s1 + s0;                    
                    s2 = s1 - o0;
                    s3 = s3 + s2;
                    s4 = s3 - o0;
                    s5 = s5 + s4;                    
                    final = Math.Sign(s5 + d1);
                    break;
                case 3:
                    NTF = i0;

                    // These orders integrate the previous input src0, so both terms of s0 are one
                    // sample old.
                    s0 = src0 - o0;
                    s1 = s0 * 1 + s1;

                    NTF += s1;

                    // Each state accumulates the one before it, scaled by a power of two, while
                    // the following state feeds back into it with a small negative gain.
                    s2 = s1 * 0.5 + s2 + s3 * (-1 / 512.0);
                    NTF += s2;

                    s3 = s2 * 0.25 + s3;
                    NTF += s3;

                    final = Math.Sign(NTF + d1);
                    break;
                case 5:
                    NTF = i0;

                    s0 = src0 - o0;
                    s1 = s0 * 1 + s1;

                    NTF += s1;

                    s2 = s1 * 0.5 + s2 + s3 * (-1 / 512.0);
                    NTF += s2;

                    s3 = s2 * 0.25 + s3;
                    NTF += s3;

                    s4 = s3 * 0.125 + s4 + s5 * (-1 / 32.0);
                    NTF += s4;

                    s5 = s4 * 0.0625 + s5;
                    NTF += s5;

                    final = Math.Sign(NTF + d1);
                    break;
                case 7:
                    NTF = i0;

                    s0 = src0 - o0;
                    s1 = s0 * 1 + s1;

                    NTF += s1;

                    s2 = s1 * 0.5 + s2 + s3 * (-1.0 / 1600);
                    NTF += s2;

                    s3 = s2 * 0.25 + s3;
                    NTF += s3;

                    s4 = s3 * 0.125 + s4 + s5 * (-1.0 / 64);
                    NTF += s4;

                    s5 = s4 * 0.0625 + s5;
                    NTF += s5;

                    s6 = s5 * 0.03125 + s6 + s7 * (-1.0 / 8);
                    NTF += s6;

                    s7 = s6 * 0.015625 + s7;
                    NTF += s7;

                    final = Math.Sign(NTF + d1);
                    break;
                case 9:
                    NTF = i0;

                    s0 = src0 - o0;
                    s1 = s0 * 1 + s1;

                    NTF += s1;

                    s2 = s1 * 0.5 + s2 + s3 * (-1.0 / 1600);
                    NTF += s2;

                    s3 = s2 * 0.25 + s3;
                    NTF += s3;

                    s4 = s3 * 0.125 + s4 + s5 * (-1.0 / 64);
                    NTF += s4;

                    s5 = s4 * 0.0625 + s5;
                    NTF += s5;

                    s6 = s5 * 0.03125 + s6 + s7 * (-1.0 / 8.0);
                    NTF += s6;

                    s7 = s6 * 0.015625 + s7;
                    NTF += s7;

                    s8 = s7 * 0.0078125 + s8 + s9 * (-11.0 / 80);
                    NTF += s8;

                    s9 = s8 * 0.00390625 + s9;
                    NTF += s9;


                    final = Math.Sign(NTF + d1);
                    break;
            }
            // An order with no case, such as 6 or 8, leaves final unchanged, so the output stays
            // at its last value (0 after Reset).
            Output[0].Value = final;
            // Kept for s0 of the feed-forward orders on the next call.
            src0 = i0;
        }
    }
}
