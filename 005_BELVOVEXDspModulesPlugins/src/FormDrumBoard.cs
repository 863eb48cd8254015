/*
 * Lists the XG drum names with their note numbers and lets the user audition them through the
 * owning DrumBoard. Pressing the mouse on a row plays its pitch, and releasing it stops that
 * pitch. A selection change copies the name to the clipboard and plays the pitch, unless that row
 * was the last one played. lastselectedindex is shared by both handlers to keep a row from
 * sounding twice.
 */
namespace BELVOVEX.Dsp.Modules.Plugins
{
	using BELVOVEX.Dsp.Modules.Core;
	using System;
	using System.Windows.Forms;
    public partial class FormDrumBoard : Form, IModuleOwner
    {
        public Module Module { get; set; }
        public FormDrumBoard()
        {
            InitializeComponent();
        }
        
        private void FormDrumBoard_Load(object sender, EventArgs e)
        {
        	this.listViewDrumList.BeginUpdate();
        	// Numbering from 13 matches Parse, which maps XG name index i to pitch 13 + i. Tag
        	// holds that pitch for the handlers.
        	int pitch = 13;
        	foreach(string drum in DrumBoard.XGDrumSet)
        	{
        		ListViewItem item = new ListViewItem(pitch.ToString());
        		item.SubItems.Add(drum);
        		item.UseItemStyleForSubItems = true;
				item.Tag = pitch;
        		this.listViewDrumList.Items.Add(item);
        		pitch++;
        	}
        	// A width of -2 makes the ListView size each column automatically.
        	this.listViewDrumList.Columns[0].Width = -2;
        	this.listViewDrumList.Columns[1].Width = -2;
        	this.listViewDrumList.EndUpdate();
        }
        
        void FormDrumBoard_FormClosed(object sender, FormClosedEventArgs e)
        {
        	// Clearing GUI.Control lets ShowDialog create a fresh form next time.
        	this.Module.GUI.Control = null;
        }
        
        int lastselectedindex = -1;
        void ListViewDrumListSelectedIndexChanged(object sender, EventArgs e)
        {
			var m = this.Module as DrumBoard;
        	if (this.listViewDrumList.SelectedItems.Count < 1)
        	{
        		return;
        	}
        	var item = listViewDrumList.SelectedItems[0];
        	// The copied drum name is a form Parse accepts after ':' in textpattern.
        	Clipboard.SetText(item.SubItems[1].Text, TextDataFormat.Text);
        	int index = listViewDrumList.SelectedIndices[0];
			if (lastselectedindex == index)
			{
				return;
			}
			lastselectedindex = index;
			int pitch = (int)item.Tag;
			// AllNoteOff stops the previous audition before the new pitch sounds.
			m.AllNoteOff();
       		m.NoteOn(pitch);
        }
        
        void ListViewDrumListMouseDown(object sender, MouseEventArgs e)
        {
       		var m = this.Module as DrumBoard;
			if (this.listViewDrumList.SelectedItems.Count < 1)
        	{
        		return;
        	}
        	int index = listViewDrumList.SelectedIndices[0];
			ListViewItem item = listViewDrumList.GetItemAt(e.Location.X, e.Location.Y);
			if (item == null)
			{
				return;
			}

			// Recording the row lets a following selection change skip replaying it, and lastpitch
			// gives MouseUp the matching NoteOff.
			lastselectedindex = listViewDrumList.Items.IndexOf(item);
			int pitch = (int)item.Tag;
			lastpitch = pitch;
			m.AllNoteOff();
       		m.NoteOn(pitch);
        }
        int lastpitch = -1;
        void ListViewDrumListMouseUp(object sender, MouseEventArgs e)
        {
       		var m = this.Module as DrumBoard;
			m.NoteOff(lastpitch);
        }
    }
}
