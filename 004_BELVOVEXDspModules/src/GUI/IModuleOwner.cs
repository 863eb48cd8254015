namespace BELVOVEX.Dsp.Modules.GUI
{
    using BELVOVEX.Dsp.Modules.Core;

    /// <summary>
    /// Интерфейс внешнего контроллера.
    /// </summary>
    public interface IModuleOwner
  {
    /// <summary>
    /// Связанный модуль.
    /// </summary>
    Module Module { get; set; }
  }
}
