/*
 * Designs a digital Bessel low-pass from fixed analog pole tables. getPoles returns the table for
 * orders 1 to 10 after passing it, with a per-order factor, through Polynomial.multiply. lpf sends
 * those poles and the cutoff in radians per sample through Polynomial.multiply again and maps them
 * with ComplexPlane.MatchedZTransform. It then builds a transfer function, normalises by its gain
 * at z = 1 and hands numerator and denominator to the base-class setters.
 */
using System;
using System.Collections.Generic;
using System.Numerics;


namespace SolbeLix
{
    /// <summary>
    /// Declares no fields of its own; SampleRate and the coefficient setters it uses come from Iir.
    /// </summary>
    [Serializable]
    public class Bessel : Iir
    {

        /// <summary>
        /// Each table holds exactly order poles, all with negative real part. Complex poles appear
        /// together with their conjugates, and odd orders carry a single real pole. Orders outside
        /// 1 to 10 match no case and give null.
        /// </summary>
        public List<Complex> getPoles(int order)
        {
            List<Complex> poles = null;
            switch (order)
            {
                // Order 1 is the single real pole -1, before its factor is applied.
                case 1:
                        poles = new List<Complex>() { new Complex(-1, 0) };
                        poles = Polynomial.multiply(poles, 0.5773875407852125);
                        break;
                case 2:
                        poles = new List<Complex>() { new Complex(-1.5, 0.8660254038),
                                                      new Complex(-1.5, -0.8660254038)
                                                    };
                        poles = Polynomial.multiply(poles, 0.5056616405585134);
                        break;
                case 3:
                        poles = new List<Complex>() { new Complex(-1.8389073227, 1.7543809598),
                                                      new Complex(-2.3221853546, 0),
                                                      new Complex(-1.8389073227, -1.7543809598) };
                        poles = Polynomial.multiply(poles, 0.41285089229463356);
                        break;
                case 4:
                        poles = new List<Complex>() { new Complex(-2.1037893972, 2.6574180419),
                                                      new Complex(-2.8962106028, 0.8672341289),
                                                      new Complex(-2.8962106028,-0.8672341289),
                                                      new Complex(-2.1037893972, -2.6574180419)
                          };
                        poles = Polynomial.multiply(poles, 0.34647285437156927);
                        break;
                case 5:
                        // Here the real pole comes first, whereas order 3 placed it between its
                        // pair; the tables are not sorted.
                        poles = new List<Complex>() { new Complex(-3.646738595, 0),
                                                      new Complex(-2.324674303, 3.57102292),
                                                      new Complex(-3.351956399, 1.742661416),
                                                      new Complex(-3.351956399, -1.742661416),
                                                      new Complex(-2.324674303, -3.57102292)
                                                    };
                            poles = Polynomial.multiply(poles, 0.3008210006750423);
                        break;
                case 6:
                        poles = new List<Complex>() { new Complex(-2.515932248, 4.492672954),
                                                      new Complex(-3.735708356, 2.626272311),
                                                      new Complex(-4.248359396, 0.867509673),
                                                      new Complex(-4.248359396, -0.867509673),
                                                      new Complex(-3.735708356, -2.626272311),
                                                      new Complex(-2.515932248, -4.492672954)
                                                    };
                        poles = Polynomial.multiply(poles, 0.26840211898104893);
                        break;
                case 7:
                        poles = new List<Complex>() {
                                                      new Complex(-4.971786859, 0),
                                                      new Complex(-2.685676879, 5.420694131),
                                                      new Complex(-4.070139164, 3.517174048),
                                                      new Complex(-4.758290528, 1.739286061),
                                                      new Complex(-4.758290528, -1.739286061),
                                                      new Complex(-4.070139164, -3.517174048),
                                                      new Complex(-2.685676879, -5.420694131) };
                        poles = Polynomial.multiply(poles, 0.24449411478216307);
                        break;
                case 8:
                        poles = new List<Complex>() {
                                                      new Complex(-2.838983949, 6.353911299),
                                                      new Complex(-4.368289217, 4.414442501),
                                                      new Complex(-5.204840791, 2.616175153),
                                                      new Complex(-5.587886043, 0.867614445),
                                                      new Complex(-5.587886043, -0.867614445),
                                                      new Complex(-5.204840791, -2.616175153),
                                                      new Complex(-4.368289217, -4.414442501),
                                                      new Complex(-2.838983949, -6.353911299) 
                                                    };
                        poles = Polynomial.multiply(poles, 0.22605403912226835);
                        break;
                case 9:
                        poles = new List<Complex>() {  
                                                      new Complex(-6.297019182, 0),
                                                      new Complex(-2.979260798, 7.291463688),
                                                      new Complex(-4.638439887, 5.317271675),
                                                      new Complex(-5.60442182, 3.498156918),
                                                      new Complex(-6.129367904, 1.737848384),
                                                      new Complex(-6.129367904, -1.737848384),
                                                      new Complex(-5.60442182, -3.498156918),
                                                      new Complex(-4.638439887, -5.317271675),
                                                      new Complex(-2.979260798, -7.291463688) };
                        poles = Polynomial.multiply(poles, 0.2112851184918637);
                        break;
                case 10:
                        poles = new List<Complex>() {  new Complex(-3.108916234, 8.232699459),
                                                      new Complex(-4.886219567, 6.224985483),
                                                      new Complex(-5.967528329, 4.384947189),
                                                      new Complex(-6.615290966 ,2.611567921),
                                                      new Complex(-6.922044905, 0.867665196),
                                                      new Complex(-6.922044905, -0.867665196),
                                                      new Complex(-6.615290966, -2.611567921),
                                                      new Complex(-5.967528329, -4.384947189),
                                                      new Complex(-4.886219567, -6.224985483),
                                                      new Complex(-3.108916234, -8.232699459) };
                        poles = Polynomial.multiply(poles, 0.19909392355390618);
                        break;
                                    
            }
            // Still null when no case matched.
            return poles;
        }

        /// <summary>
        /// Returns nothing, unlike the Butterworth and Cheby1 designs. Its only effect is the
        /// numerator and denominator passed to the base class.
        /// </summary>
        public void lpf(double freq, int order)
        {
            // Dividing by the inherited SampleRate gives cycles per sample, for example 1000 at
            // 48000 is about 0.0208.
            double fNorm = freq / SampleRate;
            List<Complex> poles = getPoles(order);
            // wN is that frequency in radians per sample with no tan prewarping, so 0.0208 gives
            // about 0.131.
            double wN = 2 * Math.PI * fNorm;
            ComplexPlane ctPlane = new ComplexPlane();
            // The table and wN go through Polynomial.multiply to give the analog poles at the
            // cutoff.
            ctPlane.poles = Polynomial.multiply(poles,wN);
            // The analog prototype has poles only, so its zero list is empty.
            ctPlane.zeros = new List<Complex>();
            // Uses the matched z-transform here, where the other designs use the bilinear
            // transform.
            ComplexPlane zPlane = ctPlane.MatchedZTransform();
            TransferFunction tf = zPlane.getTransferFunction();
            // getCoefficients yields the b and a lists that the gain step then works on.
            Coefficients coef = tf.getCoefficients();
            // z = 1 is frequency 0, so the gain is measured at DC and passed to scaleGain before
            // storing.
            double gain = tf.getGainAt(Complex.One);
            coef.scaleGain(gain);
            // b becomes the numerator and a the denominator.
            setNumerator(coef.b);
            setDenominator(coef.a);
        }

        
    }
}
