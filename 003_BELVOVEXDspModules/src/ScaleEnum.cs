namespace BELVOVEX.Dsp.Modules
{
    /// <summary>
    /// Output range of the random and noise generators: _01 unipolar (0..1, or 1/0), _11 bipolar
    /// (-1..1, or ±1).
    /// </summary>
    public enum ScaleEnum
    {
        _01,
        _11
    }
}
