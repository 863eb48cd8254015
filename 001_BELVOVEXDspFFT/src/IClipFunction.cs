/*
 * Declares a read-only indexer that maps one double input to one double output.
 */
namespace BELVOVEX.Dsp.FFT
{
    internal interface IClipFunction
    {
        double this[double x] { get; }
    }
}
