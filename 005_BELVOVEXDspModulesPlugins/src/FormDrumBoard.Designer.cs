namespace BELVOVEX.Dsp.Modules.Plugins
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    using BELVOVEX.Dsp.Modules.Core;

    public partial class FormDrumBoard : System.Windows.Forms.Form
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		/// <summary>
		/// This method is required for Windows Forms designer support.
		/// Do not change the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually.
		/// </summary>
		private void InitializeComponent()
		{
			this.listViewDrumList = new System.Windows.Forms.ListView();
			this.columnHeader1 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
			this.columnHeader2 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
			this.SuspendLayout();
			//
			// listViewDrumList
			//
			this.listViewDrumList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.listViewDrumList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
									this.columnHeader1,
									this.columnHeader2});
			this.listViewDrumList.FullRowSelect = true;
			this.listViewDrumList.GridLines = true;
			this.listViewDrumList.HideSelection = false;
			this.listViewDrumList.Location = new System.Drawing.Point(12, 12);
			this.listViewDrumList.Name = "listViewDrumList";
			this.listViewDrumList.Size = new System.Drawing.Size(182, 440);
			this.listViewDrumList.TabIndex = 0;
			this.listViewDrumList.UseCompatibleStateImageBehavior = false;
			this.listViewDrumList.View = System.Windows.Forms.View.Details;
			this.listViewDrumList.SelectedIndexChanged += new System.EventHandler(this.ListViewDrumListSelectedIndexChanged);
			this.listViewDrumList.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ListViewDrumListMouseDown);
			this.listViewDrumList.MouseUp += new System.Windows.Forms.MouseEventHandler(this.ListViewDrumListMouseUp);
			//
			// columnHeader1
			//
			this.columnHeader1.Text = "ID";
			//
			// columnHeader2
			//
			this.columnHeader2.Text = "Name";
			// 
			// FormDrumBoard
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(206, 464);
			this.Controls.Add(this.listViewDrumList);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
			this.Name = "FormDrumBoard";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.Text = "Drum Board";
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FormDrumBoard_FormClosed);
			this.Load += new System.EventHandler(this.FormDrumBoard_Load);
			this.ResumeLayout(false);
		}
		private System.Windows.Forms.ListView listViewDrumList;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
    }
}
