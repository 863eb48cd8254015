/*
 * Defines a module built with zero inputs, zero outputs and a null name.
 */
using System;

namespace BELVOVEX.Dsp.Modules.Core
{
    [Serializable]
    public class DefaultModule : Module
    {
        public DefaultModule() : base(0, 0, null){}
    }
}
