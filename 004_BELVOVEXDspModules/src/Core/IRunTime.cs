/*
 * Declares device calls to init, start, stop and release, plus a sample count and state.
 */
using System;
namespace BELVOVEX.Dsp.Modules.Core {
	public interface IRunTime {
		Boolean InitDevice();
		Boolean StartDevice();
		void StopDevice();
		void ReleaseDevice();
		Int32 GetAvailableSamples();
		Boolean Started { get; }
		String Device { get; set; }
	}
}
