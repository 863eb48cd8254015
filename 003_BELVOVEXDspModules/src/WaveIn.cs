using System;
using BELVOVEX.Dsp.Modules.Core;

namespace BELVOVEX.Dsp.Modules {
    /// <summary>
    /// Base of the file players: a module that is started and stopped and tells when it stopped.
    /// </summary>
    [Serializable]
    public class WaveIn : Module, IStartStop {
        protected bool started;

        public WaveIn(int inputs, int outputs) : base(inputs, outputs) {
        }

        public bool Master { get; set; }

        public bool Started {
            get { return started; }
        }

        [field: NonSerialized]
        public event StopEventHandler Stopped;

        public virtual bool Start() {
            started = true;
            return started;
        }

        public virtual void Stop(bool wait = true) {
            started = false;
            OnStopped(false);
        }

        protected void OnStopped(bool emergency) {
            Stopped?.Invoke(this, new StopEventArgs(emergency));
        }
    }
}
