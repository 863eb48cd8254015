/*
 * Event handler signatures for text, value and stop events; IStartStop.Stopped uses
 * StopEventHandler.
 */
namespace BELVOVEX.Dsp.Modules{
	public delegate void TextEventHandler(object sender, TextEventArgs e);
	public delegate void ValueEventHandler(object sender, ValueEventArgs e);
	public delegate void StopEventHandler(object sender, StopEventArgs e);
}
