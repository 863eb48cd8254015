/*
 * Declares one read-write Boolean Enabled flag for implementing types to expose.
 */
using System;
namespace BELVOVEX.Dsp.Modules.Core {
	public interface IEnable {
		Boolean Enabled { get; set; }
	}
}
