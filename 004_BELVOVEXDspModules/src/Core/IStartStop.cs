/*
 * Declares Start, Stop with an optional wait flag, Master and Started flags, and a Stopped event.
 */
using System;
namespace BELVOVEX.Dsp.Modules.Core {
	public interface IStartStop {
		Boolean Master { get; set; }
		Boolean Started { get; }
		Boolean Start();
		void Stop(Boolean wait = true);
		event StopEventHandler Stopped;
	}
}
