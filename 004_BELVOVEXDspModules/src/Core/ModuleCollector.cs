/*
 * Gathers modules in a list; + appends without checking for duplicates, unlike Module's /
 * operators.
 */
using System.Collections.Generic;

namespace BELVOVEX.Dsp.Modules.Core
{
	public class ModuleCollector {
		public List<Module> Modules = new List<Module>();
		public static ModuleCollector operator +(ModuleCollector mc, Module module) {
			mc.Modules.Add(module);
			return mc;
		}
	}
}
