/*
 * Acts as a clock device that paces processing by elapsed wall time and outputs a running sample
 * index. InitDevice creates the Stopwatch, StartDevice zeroes the counters and restarts it, and
 * GetAvailableSamples then reports how many samples have come due at the container's sample rate
 * since its last call. StopDevice halts the clock and ReleaseDevice drops it, so InitDevice must
 * run again before the next start.
 */
using System.ComponentModel;

namespace BELVOVEX.Dsp.Modules
{
    using System;
    using System.Diagnostics;
    using System.Threading;
    using Core;

    [TypeConverter(typeof(Core.PropertySorter))]
    [Serializable]
    public class Timer : Module, Core.IRunTime, Core.IEnable
    {
        private ulong index;

        private ulong processed_samples;

        private bool started;

        [NonSerialized]
        private Stopwatch stopwatch;

        [Category("Device")]
        [Browsable(false)]
        public string Device { get { return "";} set { } }


        [Category("Device")]
        [DefaultValue(true)]
        [Core.PropertyOrder(999)]
        public bool Enabled { get; set; } = true;

        [Category("Device")]
        public double SampleRate { get { return base.Container.SampleRate; } }

        [Category("Device")]
        public bool Started { get { return this.started; } }

        public Timer()
            : base(0, 1, null)
        {
            this.CommentOut[0] = "index";
            this.Init();
        }

        public override void Init()
        {
        }

        public override void Reset()
        {
            this.index = 0L;
            this.Output[0].Value = this.index;
        }

        public bool InitDevice()
        {
            if (this.stopwatch == null)
            {
                this.stopwatch = new Stopwatch();
            }
            return true;
        }

        public int GetAvailableSamples()
        {
            // Takes the total samples due since start minus those already handed out: after 10 ms
            // at 48000 Hz with 300 already reported, it returns 480 − 300 = 180.
            int samples = (int) (((this.stopwatch.Elapsed.TotalMilliseconds * this.SampleRate) / 1000.0) -
                   this.processed_samples);
            this.processed_samples += (ulong) samples;
            // When no samples are due, the calling thread sleeps 1 ms so repeated polling does not
            // spin at full speed.
            if (samples == 0)
            {
                Thread.Sleep(1);
            }
            return samples;
        }

        public override void Process()
        {
            // index counts Process calls since the last Reset or StartDevice.
            this.index += 1L;
            this.Output[0].Value = this.index;
        }

        public void ReleaseDevice()
        {
            this.stopwatch = null;
        }

        /// <summary>
        /// The Stopwatch restarts from zero with processed_samples.
        /// </summary>
        public bool StartDevice()
        {
            this.index = 0L;
            this.processed_samples = 0L;
            this.stopwatch.Restart();
            this.started = true;
            return this.started;
        }

        public void StopDevice()
        {
            this.started = false;
            this.stopwatch.Stop();
            this.processed_samples = 0L;
        }


    }
}
