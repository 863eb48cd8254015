namespace BELVOVEX.Dsp.Modules
{
    /// <summary>
    /// Marks a module that holds a named variable.
    /// </summary>
    public interface IVariable
    {
    }
}
