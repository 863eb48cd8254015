/*
 * Sets up the property grid's file picker for VST.Filename: a dialog limited to DLLs, titled for
 * plugins, that opens in VST.LastDirectory.
 */
using System.Drawing.Design;
using System.Windows.Forms.Design;

namespace BELVOVEX.Dsp.Modules.Plugins
{
    class VstFileEditor : FileNameEditor
    {
        protected override void InitializeDialog(System.Windows.Forms.OpenFileDialog openFileDialog)
        {
            base.InitializeDialog(openFileDialog);
            openFileDialog.Title = "Select VST plugin: ";
            openFileDialog.Filter = "VST plugin File (*.dll)|*.dll";
            openFileDialog.InitialDirectory = VST.LastDirectory;
        }
    }
}
