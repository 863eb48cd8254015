namespace BELVOVEX.Dsp.Modules
{
    /// <summary>
    /// Marks a module whose output is a constant of its container (BPM, sample rate, position).
    /// </summary>
    public interface IConst
    {
    }
}
