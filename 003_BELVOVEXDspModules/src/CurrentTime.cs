/*
 * Publishes the local wall-clock time as six outputs on each Process call: hour, minute, second,
 * millisecond, tick count and the OLE Automation date as a double.
 */
namespace BELVOVEX.Dsp.Modules
{
    using System;
    using Core;

    [Serializable]
    public class CurrentTime : Module
    {
        public CurrentTime()
            : base(0, 6, null)
        {
            this.CommentOut[0] = "Hour";
            this.CommentOut[1] = "Minute";
            this.CommentOut[2] = "Second";
            this.CommentOut[3] = "Millisecond";
            this.CommentOut[4] = "Tick";
            this.CommentOut[5] = "raw";
        }

        public override void Process()
        {
            // Each output reads DateTime.Now on its own, so if the clock moves between reads the
            // six values need not describe one instant.
            this.Output[0].Value = (double) DateTime.Now.Hour;
            this.Output[1].Value = (double) DateTime.Now.Minute;
            this.Output[2].Value = (double) DateTime.Now.Second;
            this.Output[3].Value = (double) DateTime.Now.Millisecond;
            this.Output[4].Value = (double) DateTime.Now.Ticks;
            this.Output[5].Value = DateTime.Now.ToOADate();
        }
    }
}
