/*
 * Declares a BufferOverrun event using the plain EventHandler signature.
 */
using System;
namespace BELVOVEX.Dsp.Modules.Core {
	public interface IBuffer {
		event EventHandler BufferOverrun;
	}
}
