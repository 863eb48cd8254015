/*
 * Declares one read-write Module property tying an implementer to a Module.
 */
namespace BELVOVEX.Dsp.Modules.Core {
	public interface IModuleOwner {
		Module Module { get; set; }
	}
}
