/*
 * Declares a settable FileName and a Load method taking a file name.
 */
using System;
namespace BELVOVEX.Dsp.Modules.Core {
	public interface ILoadable {
		String FileName { get; set; }
		Boolean Load(String filename);
	}
}
