namespace Melretro.Windows.HyperVVhd.Explorer
{
    public partial class frmMountPoint
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">Whether to dispose of this object.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.label1 = new System.Windows.Forms.Label();
            this.cmdBrowse = new System.Windows.Forms.Button();
            this.txtFolder = new System.Windows.Forms.TextBox();
            this.ddlDriveLetter = new System.Windows.Forms.ComboBox();
            this.cmdCancel = new System.Windows.Forms.Button();
            this.cmdOK = new System.Windows.Forms.Button();
            this.rdoFolder = new System.Windows.Forms.RadioButton();
            this.rdoDriveLetter = new System.Windows.Forms.RadioButton();
            this.dlgBrowseForFolder = new System.Windows.Forms.FolderBrowserDialog();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            this.splitContainer1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.IsSplitterFixed = true;
            this.splitContainer1.Location = new System.Drawing.Point( 0, 0 );
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.BackColor = System.Drawing.Color.FromArgb( 66, 113, 195 );
            this.splitContainer1.Panel1.Controls.Add( this.label1 );
            this.splitContainer1.Panel1MinSize = 27;
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.BackColor = System.Drawing.Color.FromArgb( 183, 208, 248 );
            this.splitContainer1.Panel2.Controls.Add( this.cmdBrowse );
            this.splitContainer1.Panel2.Controls.Add( this.txtFolder );
            this.splitContainer1.Panel2.Controls.Add( this.ddlDriveLetter );
            this.splitContainer1.Panel2.Controls.Add( this.cmdCancel );
            this.splitContainer1.Panel2.Controls.Add( this.cmdOK );
            this.splitContainer1.Panel2.Controls.Add( this.rdoFolder );
            this.splitContainer1.Panel2.Controls.Add( this.rdoDriveLetter );
            this.splitContainer1.Size = new System.Drawing.Size(381, 190);
            this.splitContainer1.SplitterDistance = 27;
            this.splitContainer1.SplitterWidth = 1;
            this.splitContainer1.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.BackColor = System.Drawing.Color.FromArgb( 66, 113, 195 );
            this.label1.Font = new System.Drawing.Font( "Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0 );
            this.label1.ForeColor = System.Drawing.Color.White;
            this.label1.Location = new System.Drawing.Point( 7, 6 );
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(192, 16);
            this.label1.TabIndex = 0;
            this.label1.Text = "Assign Drive Letter or Path";
            // 
            // cmdBrowse
            // 
            this.cmdBrowse.BackColor = System.Drawing.Color.FromArgb( 183, 208, 248 );
            this.cmdBrowse.Enabled = false;
            this.cmdBrowse.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.cmdBrowse.Location = new System.Drawing.Point( 293, 81 );
            this.cmdBrowse.Name = "cmdBrowse";
            this.cmdBrowse.Size = new System.Drawing.Size(75, 23);
            this.cmdBrowse.TabIndex = 4;
            this.cmdBrowse.Text = "Browse...";
            this.cmdBrowse.UseVisualStyleBackColor = false;
            this.cmdBrowse.Click += new System.EventHandler( this.cmdBrowse_Click );
            // 
            // txtFolder
            // 
            this.txtFolder.Enabled = false;
            this.txtFolder.Location = new System.Drawing.Point( 32, 81 );
            this.txtFolder.Name = "txtFolder";
            this.txtFolder.Size = new System.Drawing.Size(253, 20);
            this.txtFolder.TabIndex = 3;
            // 
            // ddlDriveLetter
            // 
            this.ddlDriveLetter.FormattingEnabled = true;
            this.ddlDriveLetter.Location = new System.Drawing.Point( 248, 22 );
            this.ddlDriveLetter.Name = "ddlDriveLetter";
            this.ddlDriveLetter.Size = new System.Drawing.Size(37, 21);
            this.ddlDriveLetter.TabIndex = 1;
            // 
            // cmdCancel
            // 
            this.cmdCancel.BackColor = System.Drawing.Color.FromArgb( 183, 208, 248 );
            this.cmdCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cmdCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.cmdCancel.Location = new System.Drawing.Point( 293, 127 );
            this.cmdCancel.Name = "cmdCancel";
            this.cmdCancel.Size = new System.Drawing.Size(75, 23);
            this.cmdCancel.TabIndex = 6;
            this.cmdCancel.Text = "&Cancel";
            this.cmdCancel.UseVisualStyleBackColor = false;
            // 
            // cmdOK
            // 
            this.cmdOK.BackColor = System.Drawing.Color.FromArgb( 183, 208, 248 );
            this.cmdOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.cmdOK.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.cmdOK.Location = new System.Drawing.Point( 212, 127 );
            this.cmdOK.Name = "cmdOK";
            this.cmdOK.Size = new System.Drawing.Size(75, 23);
            this.cmdOK.TabIndex = 5;
            this.cmdOK.Text = "&OK";
            this.cmdOK.UseVisualStyleBackColor = false;
            this.cmdOK.Click += new System.EventHandler( this.cmdOK_Click );
            // 
            // rdoFolder
            // 
            this.rdoFolder.AutoSize = true;
            this.rdoFolder.Location = new System.Drawing.Point( 13, 57 );
            this.rdoFolder.Name = "rdoFolder";
            this.rdoFolder.Size = new System.Drawing.Size(211, 17);
            this.rdoFolder.TabIndex = 2;
            this.rdoFolder.Text = "Mount the following empty NTFS folder:";
            this.rdoFolder.UseVisualStyleBackColor = true;
            this.rdoFolder.CheckedChanged += new System.EventHandler( this.rdoFolder_CheckedChanged );
            // 
            // rdoDriveLetter
            // 
            this.rdoDriveLetter.AutoSize = true;
            this.rdoDriveLetter.Checked = true;
            this.rdoDriveLetter.Location = new System.Drawing.Point( 13, 24 );
            this.rdoDriveLetter.Name = "rdoDriveLetter";
            this.rdoDriveLetter.Size = new System.Drawing.Size(173, 17);
            this.rdoDriveLetter.TabIndex = 0;
            this.rdoDriveLetter.TabStop = true;
            this.rdoDriveLetter.Text = "Assign the following drive letter:";
            this.rdoDriveLetter.UseVisualStyleBackColor = true;
            this.rdoDriveLetter.CheckedChanged += new System.EventHandler( this.rdoDriveLetter_CheckedChanged );
            // 
            // dlgBrowseForFolder
            // 
            this.dlgBrowseForFolder.Description = "To create a drive path, select an empty folde. To create a folder, clisk \'New Folder\'.";
            this.dlgBrowseForFolder.RootFolder = System.Environment.SpecialFolder.MyComputer;
            // 
            // frmMountPoint
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(381, 190);
            this.Controls.Add( this.splitContainer1 );
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmMountPoint";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Mount Point";
            this.Load += new System.EventHandler( this.frmMountPoint_Load );
            this.splitContainer1.Panel1.ResumeLayout( false );
            this.splitContainer1.Panel1.PerformLayout();
            this.splitContainer1.Panel2.ResumeLayout( false );
            this.splitContainer1.Panel2.PerformLayout();
            this.splitContainer1.ResumeLayout( false );
            this.ResumeLayout( false );
        }

        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.RadioButton rdoDriveLetter;
        private System.Windows.Forms.RadioButton rdoFolder;
        private System.Windows.Forms.Button cmdBrowse;
        private System.Windows.Forms.TextBox txtFolder;
        private System.Windows.Forms.ComboBox ddlDriveLetter;
        private System.Windows.Forms.Button cmdCancel;
        private System.Windows.Forms.Button cmdOK;
        private System.Windows.Forms.FolderBrowserDialog dlgBrowseForFolder;
    }
}
