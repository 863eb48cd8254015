/*
 * Declares one read-write Double Value property for implementing types to expose.
 */
using System;
namespace BELVOVEX.Dsp.Modules.Core {
	public interface IValue {
		Double Value { get; set; }
	}
}
