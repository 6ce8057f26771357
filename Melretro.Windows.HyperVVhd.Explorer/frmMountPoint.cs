/*
 * Dialog for choosing either an available drive letter or an existing empty folder as a mount
 * point, returned as a VhdMountPoint. SelectionMode, set before the dialog is shown, decides at
 * load which options stay enabled. The radio handlers enable the matching inputs. The OK handler
 * checks the choice and keeps the dialog open when a check fails. SelectedMountPoint is meant to
 * be read after the dialog closes with OK.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Globalization;
using Melretro.Shared.HyperVVhd;

namespace Melretro.Windows.HyperVVhd.Explorer
{
    public partial class frmMountPoint : Form
    {
        public frmMountPoint()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Passed to VhdInfo.GetAvailableDriveLetters when the list is filled, and preselected when
        /// only drive letters are allowed.
        /// </summary>
        internal String DriveLetterToBeIncluded { get; set; }

        internal VhdMountPoint SelectedMountPoint
        {
            get
            {
                // A drive letter gets a trailing backslash; a folder loses its trailing slashes,
                // so "D:\Mounts\Disk1\" becomes "D:\Mounts\Disk1". The id and the name get the
                // same string.
                String selectedMountPoint = rdoDriveLetter.Checked ?
                                            ddlDriveLetter.SelectedItem.ToString() + @"\" :
                                            txtFolder.Text.TrimEnd(new Char[] { '\\', '/' });

                return new VhdMountPoint()
                {
                    MountPointType = rdoDriveLetter.Checked ?
                                     MountPointType.Drive :
                                     MountPointType.Folder,
                    MountPointDeviceId = selectedMountPoint,
                    MountPointName = selectedMountPoint
                };
            }
        }

        public MountPointSelectModes SelectionMode { get; set; }

        private void frmMountPoint_Load( Object sender, EventArgs e )
        {
            ddlDriveLetter.DataSource = VhdInfo.GetAvailableDriveLetters( DriveLetterToBeIncluded );

            // A mode of zero, the property's default, fails both tests: the drive letter ends up
            // checked and both options are disabled.
            if( ( SelectionMode & MountPointSelectModes.DriveLetter ) != MountPointSelectModes.DriveLetter )
            {
                rdoFolder.Checked = true;
                rdoDriveLetter.Enabled = false;
            }

            if( ( SelectionMode & MountPointSelectModes.Folder ) != MountPointSelectModes.Folder )
            {
                rdoDriveLetter.Checked = true;
                rdoFolder.Enabled = false;

                if( ddlDriveLetter.Items.Count > 0 )
                {
                    // The included letter is trimmed of slashes and upper-cased to match a list
                    // item, e.g. "e:\" becomes "E:"; without one, the third item is chosen, or the
                    // last when there are fewer than three.
                    ddlDriveLetter.SelectedItem = ( !String.IsNullOrEmpty( DriveLetterToBeIncluded ) ?
                                                  DriveLetterToBeIncluded.TrimEnd( new Char[] { '\\', '/' } ).ToUpper( CultureInfo.CurrentCulture ) :
                                                  ddlDriveLetter.Items[Math.Min( 2, ddlDriveLetter.Items.Count - 1 )] );
                }
            }
        }

        private void cmdBrowse_Click( Object sender, EventArgs e )
        {
            // The browser opens at the current text, so if it is cancelled, SelectedPath keeps
            // that value and the text does not change.
            if( !String.IsNullOrEmpty( txtFolder.Text ) )
            {
                dlgBrowseForFolder.SelectedPath = txtFolder.Text;
            }

            dlgBrowseForFolder.ShowDialog( this );

            if( !String.IsNullOrEmpty( dlgBrowseForFolder.SelectedPath ) )
            {
                txtFolder.Text = dlgBrowseForFolder.SelectedPath;
            }

            dlgBrowseForFolder.Dispose();
        }

        private void rdoDriveLetter_CheckedChanged( Object sender, EventArgs e )
        {
            ddlDriveLetter.Enabled = rdoDriveLetter.Checked;
        }

        private void rdoFolder_CheckedChanged( Object sender, EventArgs e )
        {
            // The text box and the Browse button both follow the folder option.
            txtFolder.Enabled = cmdBrowse.Enabled = rdoFolder.Checked;
        }

        private void cmdOK_Click( Object sender, EventArgs e )
        {
            // The OK button carries DialogResult.OK, so each failed check resets it to None to
            // keep the dialog open.
            if( ( rdoDriveLetter.Checked ) &&
                ( ddlDriveLetter.SelectedIndex == -1 ) )
            {
                this.DialogResult = DialogResult.None;
                MessageBox.Show( this, "You must enter a valid drive letter.",
                                 Assembly.GetExecutingAssembly().GetName().Name,
                                 MessageBoxButtons.OK, MessageBoxIcon.Error );
            }
            else if( ( rdoFolder.Checked ) &&
                     ( String.IsNullOrEmpty( txtFolder.Text ) ) )
            {
                this.DialogResult = DialogResult.None;
                MessageBox.Show( this, "You must enter a path as your drive path.",
                                 Assembly.GetExecutingAssembly().GetName().Name,
                                 MessageBoxButtons.OK, MessageBoxIcon.Error );
            }
            else if( ( rdoFolder.Checked ) &&
                     !( Directory.Exists( txtFolder.Text ) ) )
            {
                this.DialogResult = DialogResult.None;
                MessageBox.Show( this, "The system cannot find the path specified.",
                                 Assembly.GetExecutingAssembly().GetName().Name,
                                 MessageBoxButtons.OK, MessageBoxIcon.Error );
            }
            else if( ( rdoFolder.Checked ) &&
                     ( Directory.GetFileSystemEntries( txtFolder.Text ).Length != 0 ) )
            {
                // Any file or subfolder counts as content; the existence check above must come
                // first because listing a missing folder throws.
                this.DialogResult = DialogResult.None;
                MessageBox.Show( this, "The directory is not empty.",
                                 Assembly.GetExecutingAssembly().GetName().Name,
                                 MessageBoxButtons.OK, MessageBoxIcon.Error );
            }
        }
    }
}
