namespace BELVOVEX.Dsp.Modules.Plugins
{
	using BELVOVEX.Dsp.Modules.Core;
	using System.Windows.Forms;

	/// <summary>
	/// The window a KeyBoard module belongs to; keys are read while it is open.
	/// </summary>
	public class FormKeyBoard : Form, IModuleOwner
	{
		public Module Module { get; set; }

		public FormKeyBoard()
		{
			Text = "Keyboard";
			FormBorderStyle = FormBorderStyle.SizableToolWindow;
			ShowInTaskbar = false;
			FormClosed += (sender, e) => Module.GUI.Control = null;
		}
	}
}
