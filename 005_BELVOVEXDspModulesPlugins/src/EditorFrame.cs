using System;
using System.Drawing;
using System.Windows.Forms;
using Jacobi.Vst.Core.Host;

namespace BELVOVEX.Dsp.Modules.Plugins
{
    /// <summary>
    /// The window a VST plug-in draws its editor in: sized by the plug-in, kept alive by
    /// EditorIdle, and forgotten by the module when it closes.
    /// </summary>
    public class EditorFrame : Form
    {
        public VST VSTModule { get; set; }
        public IVstPluginCommandStub PluginCommandStub { get; set; }

        private readonly System.Windows.Forms.Timer idle = new System.Windows.Forms.Timer { Interval = 50 };

        public EditorFrame()
        {
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            idle.Tick += (sender, e) => PluginCommandStub.EditorIdle();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Text = VSTModule.Name;
            Rectangle rect;
            if (PluginCommandStub.EditorGetRect(out rect))
                ClientSize = new Size(rect.Width, rect.Height);
            PluginCommandStub.EditorOpen(Handle);
            idle.Start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            idle.Stop();
            PluginCommandStub.EditorClose();
            // The next ShowDialog opens a new window.
            VSTModule.GUI.Control = null;
            base.OnFormClosing(e);
        }
    }
}
