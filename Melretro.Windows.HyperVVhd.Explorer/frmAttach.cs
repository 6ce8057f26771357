/*
 * Main window that lists the virtual disk files attached to the system and the volumes inside the
 * selected one, and lets the user attach, detach, mount, dismount or change a drive letter.
 * Command-line switches arrive through CommandLineArgs and are acted on by ProcessCommandLineArgs,
 * either from the Load handler or later with calledFromAlternateInstance true, which also
 * refreshes the disk list. Loading the disk list and a disk's volumes runs on BackgroundWorker
 * threads, and each completion handler fills a ListView and re-enables the menus it disabled.
 * Selecting a disk row loads its volumes; selecting a volume row sets _SelectedVhdVolume and
 * _SelectedMountPoint, and those fields decide which context menu items SetVolumeContextMenuState
 * enables.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Melretro.Windows.HyperVVhd.Explorer
{
    using CommandLineParser.Exceptions;
    using Melretro.Shared.HyperVVhd;
    using CommandLineParser;
    using System.Collections.ObjectModel;

    /// <summary>
    /// Form used for vhd file attachment and detachemt from file system; also volume mounts.
    /// </summary>
    public class frmAttach : Form
    {
        /// <summary>
        /// Raw command-line arguments; the setter also copies them into the _Args array that
        /// ProcessCommandLineArgs parses, so it must be set before that method runs.
        /// </summary>
        internal ReadOnlyCollection<string> CommandLineArgs
        {
            get
            {
                return this._CommandLineArgs;
            }

            set
            {
                this._CommandLineArgs = value;

                var args = new List<string>();
                // Copies item by item so the parser gets a plain string array; an empty collection
                // yields an empty array, which ProcessCommandLineArgs treats as nothing to do.
                foreach (string arg in value)
                {
                    args.Add(arg);
                }

                this._Args = args.ToArray();
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="frmAttach"/> class.
        /// </summary>
        public frmAttach()
        {
            InitializeComponent();

            // Each list gets its own sorter so the sort column and order of the disk list and the
            // volume list are kept apart; the ColumnClick handlers pass the clicked column to
            // these instances.
            this._VHDColumnSorter = new ListViewColumnSorter();
            this.lstVHD.ListViewItemSorter = this._VHDColumnSorter;

            this._VolumeColumnSorter = new ListViewColumnSorter();
            this.lstVolume.ListViewItemSorter = this._VolumeColumnSorter;
        }

        /// <summary>
        /// Processes the command line args.
        /// </summary>
        /// <param name="calledFromAlternateInstance">if set to <c>true</c> [called from alternate instance].</param>
        internal void ProcessCommandLineArgs(bool calledFromAlternateInstance)
        {
            // The cursor is set before the empty-arguments check, and that early return sits
            // outside the try, so the finally does not reset it; frmAttach_Load resets the cursor
            // itself after this call.
            this.Cursor = Cursors.WaitCursor;

            if (this._Args == null || this._Args.Length == 0)
            {
                return;
            }

            // The parser writes its usage text to Console.Out, so this captures it by swapping
            // Console.Out for a writer over a memory stream and shows the captured text in a
            // message box.
            Action<CommandLineParser> showUsage = p =>
            {
                TextWriter originalOut = Console.Out;

                using (var ms = new MemoryStream())
                {
                    using (var sw = new StreamWriter(ms))
                    {
                        using (var sr = new StreamReader(ms))
                        {
                            Console.SetOut(sw);
                            p.ShowUsage();

                            // Flush pushes the buffered text into the stream and rewinding lets
                            // the reader start at the first byte; without these the reader would
                            // find nothing to read.
                            sw.Flush();
                            ms.Position = 0;

                            MessageBox.Show(this, sr.ReadToEnd(), Assembly.GetExecutingAssembly().GetName().Name, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                        }
                    }
                }

                // Puts back the console writer saved before the swap, so later console output does
                // not go to the disposed stream.
                Console.SetOut(originalOut);
            };

            CommandLineParser parser = new CommandLineParser();

            var arguments = new Arguments();
            // Binds the parser to the attributed properties of arguments so ParseCommandLine fills
            // them; this has to come before parsing.
            parser.ExtractArgumentAttributes(arguments);
            try
            {
                // Parse errors throw CommandLineException, which the first catch below handles.
                parser.ParseCommandLine(this._Args);

                // Attach, detach and explore all need a file; if any of them is set without one,
                // the usage is shown and no switch runs, not even the others on the same line.
                if (arguments.Attach || arguments.Detach || arguments.Explore)
                {
                    if (arguments.File == null)
                    {
                        MessageBox.Show(this, "-f must be specified when attaching, detaching or browsing a VHD file.", Assembly.GetExecutingAssembly().GetName().Name, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                        showUsage(parser);
                        return;
                    }
                }

                // Switches are tested one after another, not as alternatives, so one command line
                // can attach, then detach, explore, show help, show the about box and register, in
                // this order.
                if (arguments.Attach)
                {
                    this.Attach(arguments);
                    // From the Load handler (false) the list is filled afterwards by
                    // frmAttach_Load; otherwise the form is already showing and the list is
                    // reloaded here so it reflects the change.
                    if (calledFromAlternateInstance)
                    {
                        this.PopulateVhdInformation();
                    }
                }

                if (arguments.Detach)
                {
                    this.Detach(arguments);
                    if (calledFromAlternateInstance)
                    {
                        this.PopulateVhdInformation();
                    }
                }

                // When an attach ran first, the list has just been cleared by
                // PopulateVhdInformation or is not filled yet, so Explore finds no row and leaves
                // its arguments pending for that load to apply.
                if (arguments.Explore)
                {
                    this.Explore(arguments);
                }

                if (arguments.Help)
                {
                    showUsage(parser);
                }

                if (arguments.Version)
                {
                    // Version opens the about box modally, the same way the Help menu does.
                    using (frmAbout about = new frmAbout())
                    {
                        about.ShowDialog(this);
                    }
                }

                if (arguments.Register)
                {
                    // Register reports nothing on success; an exception from it reaches the
                    // general catch below.
                    Melretro.Shared.HyperVVhd.Utility.RegisterRegistrySettings();
                }
            }
            catch (CommandLineException ex)
            {
                /* NOTE: Make sure cursor is returned to default before displaying message */
                this.Cursor = Cursors.Default;

                // Parse errors show the parser's message followed by the usage text; other errors,
                // in the catch below, show only the message.
                MessageBox.Show(this, ex.Message, Assembly.GetExecutingAssembly().GetName().Name, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                showUsage(parser);
            }
            catch (Exception ex)
            {
                /* NOTE: Make sure cursor is returned to default before displaying message */
                this.Cursor = Cursors.Default;

                MessageBox.Show(this, ex.Message, Assembly.GetExecutingAssembly().GetName().Name, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
            }
            finally
            {
                // Runs on success and after either catch, so the wait cursor set at the top ends
                // once the arguments are handled.
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Handles the Load event of the frmAttach control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void frmAttach_Load(object sender, EventArgs e)
        {
            // Showing and repainting first lets the window appear before the command-line work,
            // which runs on the UI thread and may open message boxes owned by this form.
            this.Show();
            this.Refresh();

            this.Cursor = Cursors.WaitCursor;
            this.ProcessCommandLineArgs(false);
            this.Cursor = Cursors.Default;

            // Loads the disk list after any command-line attach or detach, so the list includes
            // their result; a pending explore is applied when this load completes.
            this.PopulateVhdInformation();
        }

        /// <summary>
        /// Handles the Click event of the mnuDetach control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void mnuDetach_Click(object sender, EventArgs e)
        {
            // The prompt names the file of _SelectedVhdDisk, set when a disk row is selected,
            // while the detach below looks the disk up by the selected row's text.
            if (MessageBox.Show(this, string.Format(CultureInfo.CurrentCulture, "Are you sure you want to detach \"{0}\"?", this._SelectedVhdDisk.FileName), Assembly.GetExecutingAssembly().GetName().Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
            {
                this.Cursor = Cursors.WaitCursor;

                try
                {
                    // VhdDisk finds the disk in the loaded _VhdInfo by the file name shown in the
                    // row.
                    this._VhdInfo.VhdDisk(lstVHD.SelectedItems[0].Text).Detach();
                }
                catch (Exception ex)
                {
                    // A failed detach keeps the row and shows why.
                    Logger.Write(ex);
                    this.Cursor = Cursors.Default;

                    MessageBox.Show(this, ex.Message, Assembly.GetExecutingAssembly().GetName().Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Only after a successful detach is the row removed and the volume list cleared,
                // since those volumes belonged to the detached disk.
                this.lstVHD.Items.Remove(this.lstVHD.SelectedItems[0]);
                this.lstVolume.Items.Clear();

                this.lblNoVhd.Visible = (this.lstVHD.Items.Count == 0);
                this.mnuCtxVolumeAddMountPoint.Enabled = (this.lstVolume.Items.Count > 0);
                // The heading loses the disk name because no disk is selected any more.
                this.lblVolumeHeading.Text = "Volumes";

                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Handles the Click event of the mnuAttach control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void mnuAttach_Click(object sender, EventArgs e)
        {
            // Cancel leaves the lists and menus as they are.
            if (this.dlgFileOpen.ShowDialog(this) == DialogResult.Cancel)
            {
                return;
            }

            string _FileName = this.dlgFileOpen.FileName;
            this.dlgFileOpen.Dispose();

            this.lblNoVhd.Visible = false;
            // Attach and refresh stay disabled until the worker finishes, so a refresh cannot
            // clear the list and drop the placeholder row the completion handler updates.
            this.mnuAttach.Enabled = this.mnuStripAttach.Enabled = this.mnuRefresh.Enabled = false;

            /* add item in list view with special format; later if error occurs; remove if from list view once attaching has been completed */
            var _Item = new ListViewItem(new string[] { string.Format(CultureInfo.CurrentCulture, "{1} {0} ...", _FileName, ATTACHING), string.Empty });
            _Item.Tag = _FileName;
            // For example, a chosen file C:\Disks\a.vhd shows as "Attaching C:\Disks\a.vhd ..."
            // with an empty capacity cell; lstVHD_SelectedIndexChanged deselects rows containing
            // ATTACHING so this row cannot be selected.
            this.lstVHD.Items.Add(_Item);

            BackgroundWorker _Worker = new BackgroundWorker() { WorkerReportsProgress = false, WorkerSupportsCancellation = false };
            _Worker.DoWork += (sender1, e1) =>
            {
                // Runs on the worker thread and hands the resulting VhdDisk to the completion
                // handler through Result; an exception lands in e1.Error instead.
                e1.Result = this._VhdInfo.AttachVhdFile(_FileName);
            };

            _Worker.RunWorkerCompleted += (sender1, e1) =>
            {
                // The worker was started from the UI thread, so this handler runs there and can
                // change the list directly.
                if (e1.Error == null)
                {
                    VhdDisk _VhdDisk = (VhdDisk)e1.Result;

                    this.lstVHD.BeginUpdate();

                    // The same ListViewItem becomes the real row, so no second row is added and
                    // its place in the list is kept.
                    _Item.Text = _VhdDisk.FileName;
                    _Item.SubItems[VHDSIZECOLUMN].Text = _VhdDisk.SizeFormatted;

                    this.lstVHD.EndUpdate();

                    // Selecting the new row raises lstVHD_SelectedIndexChanged, which loads its
                    // volumes.
                    _Item.Selected = true;
                }
                else
                {
                    // On failure the placeholder row is removed and the error message shown;
                    // nothing is logged on this path.
                    this.lstVHD.Items.Remove(_Item);

                    MessageBox.Show(this, e1.Error.Message, Assembly.GetExecutingAssembly().GetName().Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                mnuAttach.Enabled = this.mnuStripAttach.Enabled = this.mnuRefresh.Enabled = true;
                // Mount stays disabled while the volume list is empty.
                this.mnuCtxVolumeAddMountPoint.Enabled = (this.lstVolume.Items.Count > 0);
            };

            _Worker.RunWorkerAsync();
        }

        /// <summary>
        /// Handles the SelectedIndexChanged event of the lstVHD control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void lstVHD_SelectedIndexChanged(object sender, EventArgs e)
        {
            // ListView raises this event both when a row is deselected and when one is selected,
            // so the reset of volume state runs only when a row is selected.
            if (lstVHD.SelectedItems.Count > 0)
            {
                this.lstVolume.Items.Clear();
                this._SelectedVhdVolume = null;
                this._SelectedMountPoint = null;

                // Deselecting the placeholder raises this event again with no selection, which
                // disables detach and leaves the volume list empty.
                if (lstVHD.SelectedItems[0].Text.Contains(ATTACHING) == true)
                {
                    lstVHD.SelectedItems[0].Selected = false;
                }
            }

            this.mnuCtxDetach.Enabled = this.mnuDetach.Enabled = (this.lstVHD.SelectedItems.Count > 0);

            if (lstVHD.SelectedItems.Count > 0)
            {
                /* update volume list view based on the vhd disk selected */
                this.lblVolumeHeading.Text = string.Format(CultureInfo.CurrentCulture, "Volumes in {0}", lstVHD.SelectedItems[0].Text);
                // The disk object is looked up by the row's file name and kept in
                // _SelectedVhdDisk; PopulateVolumeInformation compares against it to drop results
                // for a disk no longer selected.
                this._SelectedVhdDisk = this._VhdInfo.VhdDisk(lstVHD.SelectedItems[0].Text);
                this.PopulateVolumeInformation(this._SelectedVhdDisk);
            }
        }

        /// <summary>
        /// Handles the Click event of the mnuExit control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void mnuExit_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Handles the Click event of the mnuAbout control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void mnuAbout_Click(object sender, EventArgs e)
        {
            using (frmAbout about = new frmAbout())
            {
                about.ShowDialog(this);
            }
        }

        /// <summary>
        /// Populates the VHD information.
        /// </summary>
        private void PopulateVhdInformation()
        {
            // Every menu that could act on the lists is disabled and both lists are emptied, so
            // nothing refers to disks of the previous load while the new one runs.
            this.mnuAttach.Enabled = this.mnuStripAttach.Enabled = this.mnuRefresh.Enabled = this.mnuStripVolume.Enabled = false;
            this._SelectedVhdDisk = null;
            this._SelectedVhdVolume = null;
            this.lblNoVhd.Visible = false;
            this.lblNoVolume.Visible = true;
            this.picWaitVhd.Visible = true;
            this.lstVolume.Items.Clear();
            this.lstVHD.Items.Clear();
            this.mnuCtxDetach.Enabled = this.mnuDetach.Enabled = false;

            BackgroundWorker _Worker = new BackgroundWorker() { WorkerReportsProgress = false, WorkerSupportsCancellation = false };
            _Worker.DoWork += (sender, e) =>
            {
                // Building a new VhdInfo is the work done off the UI thread; its VhdDisks are read
                // only in the completion handler.
                e.Result = new VhdInfo();
            };

            _Worker.RunWorkerCompleted += (sender, e) =>
            {
                if (e.Error == null)
                {
                    // _VhdInfo is replaced only on success; on failure the old object stays, the
                    // list stays empty and the error is logged.
                    this._VhdInfo = (VhdInfo)e.Result;

                    foreach (VhdDisk vhdDisk in this._VhdInfo.VhdDisks)
                    {
                        this.lstVHD.Items.Add(new ListViewItem(new string[] { vhdDisk.FileName, vhdDisk.SizeFormatted }));
                    }
                }
                else
                {
                    Logger.Write(e.Error);
                }

                this.mnuAttach.Enabled = this.mnuStripAttach.Enabled = this.mnuRefresh.Enabled = this.mnuStripVolume.Enabled = true;
                this.picWaitVhd.Visible = false;
                this.lblNoVhd.Visible = (this.lstVHD.Items.Count == 0);

                // A file given with -e before the list was filled has its row selected now.
                if (this._ExploreArguments != null)
                {
                    // The pending explore runs before the first-row default below, so a matching
                    // row is selected instead of row 0.
                    this.Explore(this._ExploreArguments);
                    this._ExploreArguments = null;
                }

                // With no explore match, the first row in display order is selected, which loads
                // its volumes through lstVHD_SelectedIndexChanged.
                if (lstVHD.Items.Count > 0 && lstVHD.SelectedItems.Count == 0)
                {
                    lstVHD.Items[0].Selected = true;
                }
            };

            _Worker.RunWorkerAsync();
        }

        /// <summary>
        /// Populates the volume information.
        /// </summary>
        /// <param name="vhdDisk">The VHD disk.</param>
        private void PopulateVolumeInformation(VhdDisk vhdDisk)
        {
            // Detach is disabled while volumes load, so the disk cannot be detached while its
            // volumes are being read for the list.
            this.mnuRefresh.Enabled = this.mnuStripVolume.Enabled = this.mnuDetach.Enabled = this.mnuCtxDetach.Enabled = false;
            this.picWaitVolume.Visible = true;
            this.lblNoVolume.Visible = false;
            this.lstVolume.Items.Clear();

            BackgroundWorker _Worker = new BackgroundWorker() { WorkerReportsProgress = false, WorkerSupportsCancellation = false };
            _Worker.DoWork += (sender, e) =>
            {
                // The disk passed to RunWorkerAsync comes back as Argument, so the worker uses the
                // disk selected at start even if the selection changes meanwhile.
                VhdDisk _VhdDisk = (VhdDisk)e.Argument;
                // The value is discarded; reading VhdVolumes here puts its enumeration on the
                // worker thread, and the completion handler reads it again from the same disk
                // object.
                _ = _VhdDisk.VhdVolumes;

                e.Result = _VhdDisk;
            };

            _Worker.RunWorkerCompleted += (sender, e) =>
            {
                if (e.Error == null)
                {
                    /* NOTE: We do enumeration on another thread because it takes a long time; to ensure we are only populating volume information for the correct disk; do a compare on disk path; if equal; populate collection */

                    VhdDisk _VhdDisk = (VhdDisk)e.Result;
                    // For example, if the user picks disk A and then disk B before A's volumes
                    // arrive, A's result fails this case-insensitive path comparison and is
                    // dropped without touching the list, and B's own load fills it.
                    if (string.Compare(_VhdDisk.AttachedPath, this._SelectedVhdDisk.AttachedPath, true, CultureInfo.CurrentCulture) != 0)
                    {
                        return;
                    }

                    foreach (VhdVolume vhdVolume in _VhdDisk.VhdVolumes)
                    {
                        // Only the first mount point of a volume is shown in the Drive/Path
                        // column; a volume with none shows an empty cell.
                        string mountPoint = string.Empty;

                        foreach (VhdMountPoint vhdMountPoint in vhdVolume.VhdMountPoints)
                        {
                            mountPoint = vhdMountPoint.MountPointName;
                            break;
                        }

                        var item = new ListViewItem(new string[] { vhdVolume.VolumeLabel, vhdVolume.PartitionName, mountPoint, vhdVolume.FileSystem, vhdVolume.SizeFormatted });
                        // The Tag keeps the volume device id so lstVolume_SelectedIndexChanged can
                        // find the VhdVolume without relying on the displayed label.
                        item.Tag = vhdVolume.VolumeDeviceId;

                        this.lstVolume.Items.Add(item);
                    }
                }
                else
                {
                    Logger.Write(e.Error);
                }

                this.mnuRefresh.Enabled = this.mnuStripVolume.Enabled = this.mnuDetach.Enabled = this.mnuCtxDetach.Enabled = true;
                this.lblNoVolume.Visible = (this.lstVolume.Items.Count == 0);
                this.picWaitVolume.Visible = false;

                // Selecting the first volume raises lstVolume_SelectedIndexChanged, which sets the
                // selected volume and the context menu state.
                if (lstVolume.Items.Count > 0)
                {
                    this.lstVolume.Items[0].Selected = true;
                }
            };

            _Worker.RunWorkerAsync(vhdDisk);
        }

        /// <summary>
        /// Handles the Click event of the mnuRefresh control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void mnuRefresh_Click(object sender, EventArgs e)
        {
            this.PopulateVhdInformation();
        }

        /// <summary>
        /// Handles the ColumnClick event of the lstVHD control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Forms.ColumnClickEventArgs"/> instance containing the event data.</param>
        private void lstVHD_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            // SortBy receives the clicked column index and the list; the sorter installed in the
            // constructor does the ordering.
            this._VHDColumnSorter.SortBy(e.Column, this.lstVHD);
        }

        /// <summary>
        /// Handles the ColumnClick event of the lstVolume control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Forms.ColumnClickEventArgs"/> instance containing the event data.</param>
        private void lstVolume_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            this._VolumeColumnSorter.SortBy(e.Column, this.lstVolume);
        }

        /// <summary>
        /// Handles the SelectedIndexChanged event of the lstVolume control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void lstVolume_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Cleared first, so with no selection or a volume without a mount point
            // SetVolumeContextMenuState leaves at most Mount enabled.
            this._SelectedMountPoint = null;

            if (lstVolume.SelectedItems.Count > 0)
            {
                // Looks up the volume on the selected disk by the device id stored in the row Tag.
                this._SelectedVhdVolume = this._SelectedVhdDisk.VhdVolume(lstVolume.SelectedItems[0].Tag.ToString());

                // The Drive/Path column holds the first mount point name, or empty when there is
                // none.
                string driveLetterOrMountPoint = lstVolume.SelectedItems[0].SubItems[MOUNTPOINTCOLUMN].Text;
                if (string.IsNullOrEmpty(driveLetterOrMountPoint) == false)
                {
                    // The mount point is found on the volume by the name shown in the cell; this
                    // is the one the context menu acts on.
                    this._SelectedMountPoint = this._SelectedVhdVolume.VhdMountPoint(driveLetterOrMountPoint);
                }
            }

            this.SetVolumeContextMenuState();
        }

        /// <summary>
        /// Handles the Click event of the picBanner control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void picBanner_Click(object sender, EventArgs e)
        {
            ShellTo("http://www.vendor.example");
        }

        /// <summary>
        /// Shells to specified url.
        /// </summary>
        /// <param name="command">The command.</param>
        private static void ShellTo(string command)
        {
            // Hands the text to Process.Start; it is used both for web addresses and for mount
            // point paths.
            Process.Start(new ProcessStartInfo(command));
        }

        /// <summary>
        /// Handles the Click event of the hyperVBackupToolStripMenuItem control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void hyperVBackupToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ShellTo("http://www.vendor.example");
        }

        /// <summary>
        /// Handles the Click event of the performanceWindowsBackupToolStripMenuItem control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void performanceWindowsBackupToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ShellTo("http://www.vendor.example");
        }

        /// <summary>
        /// Handles command line attaching.
        /// </summary>
        /// <param name="arguments">The arguments.</param>
        private void Attach(Arguments arguments)
        {
            try
            {
                // The static call takes the full path of the file given on the command line and
                // needs no loaded VhdInfo, so it works before the list exists.
                VhdInfo.AttachVhdFileOnly(arguments.File.FullName);
            }
            catch (Win32Exception ex)
            {
                // Native error code 0x16 is reported as an already-attached file rather than as an
                // error; any other Win32 error goes up to ProcessCommandLineArgs, which shows its
                // message.
                if (ex.NativeErrorCode == 0x00000016)
                {
                    MessageBox.Show(this, string.Format(CultureInfo.CurrentCulture, "Virtual VHD file '{0}' is already attached to file system.", arguments.File.FullName), Assembly.GetExecutingAssembly().GetName().Name, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                }
                else
                {
                    throw;
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Handles command line detaching.
        /// </summary>
        /// <param name="arguments">The arguments.</param>
        private void Detach(Arguments arguments)
        {
            try
            {
                // A NotSupportedException from the detach is shown as the file not being attached;
                // any other exception goes up to ProcessCommandLineArgs.
                VhdInfo.DetachVhdFileOnly(arguments.File.FullName);
            }
            catch (NotSupportedException)
            {
                MessageBox.Show(this, string.Format(CultureInfo.CurrentCulture, "Virtual VHD file '{0}' is not attached to file system.", arguments.File.FullName), Assembly.GetExecutingAssembly().GetName().Name, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Handles command line explore.
        /// </summary>
        /// <param name="arguments">The arguments.</param>
        private void Explore(Arguments arguments)
        {
            // Kept until a row matches: at start, or after an attach, the list is filled only
            // later, and PopulateVhdInformation then tries again.
            this._ExploreArguments = arguments;
            // Matches the Path column against the full file path ignoring case; for example
            // C:\VHD\A.vhd matches a row showing c:\vhd\a.vhd.
            foreach (ListViewItem item in this.lstVHD.Items)
            {
                if (string.Compare(arguments.File.FullName, item.SubItems[VHDFILENAMECOLUMN].Text, true, CultureInfo.CurrentCulture) == 0)
                {
                    // Selecting the row raises lstVHD_SelectedIndexChanged, which loads that
                    // disk's volumes.
                    item.Selected = true;
                    this._ExploreArguments = null;
                    break;
                }
            }
        }

        /// <summary>
        /// Handles the Click event of the mnuCtxVolumeExplore control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void mnuCtxVolumeExplore_Click(object sender, EventArgs e)
        {
            // Opens every mount point of the selected volume, one shell start each; a volume with
            // none opens nothing.
            foreach (VhdMountPoint mountPoint in this._SelectedVhdVolume.VhdMountPoints)
            {
                ShellTo(mountPoint.MountPointName);
            }
        }

        /// <summary>
        /// Handles the DoubleClick event of the lstVolume control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void lstVolume_DoubleClick(object sender, EventArgs e)
        {
            // Does the same as the Explore menu item, but double-click does not depend on the
            // menu's enabled state.
            foreach (VhdMountPoint mountPoint in this._SelectedVhdVolume.VhdMountPoints)
            {
                ShellTo(mountPoint.MountPointName);
            }
        }

        /// <summary>
        /// Handles the Click event of the mnuCtxVolumeAddMountPoint control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void mnuCtxVolumeAddMountPoint_Click(object sender, EventArgs e)
        {
            frmMountPoint dlgMount = new frmMountPoint();
            // Any lets the dialog offer every kind of mount point, unlike the change handler,
            // which limits it to drive letters.
            dlgMount.SelectionMode = MountPointSelectModes.Any;

            if (dlgMount.ShowDialog(this) == DialogResult.OK)
            {
                try
                {
                    this._SelectedMountPoint = dlgMount.SelectedMountPoint;
                    // On success the Drive/Path cell shows the new mount point and the recomputed
                    // menu state disables Mount, since the volume now has one.
                    this._SelectedVhdVolume.AddMountPoint(this._SelectedMountPoint);

                    lstVolume.SelectedItems[0].SubItems[MOUNTPOINTCOLUMN].Text = this._SelectedMountPoint.MountPointName;
                    this.SetVolumeContextMenuState();
                }
                catch (Exception ex)
                {
                    Logger.Write(ex);

                    MessageBox.Show(this, ex.Message, Assembly.GetExecutingAssembly().GetName().Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            // The dialog is disposed whatever the result, since it was created here without a
            // using block.
            dlgMount.Dispose();
        }

        /// <summary>
        /// Sets the state of the context menu.
        /// </summary>
        private void SetVolumeContextMenuState()
        {
            /* NOTE: Logic here is that the only things that can be added to a volume are mounts, and the only things that can be delete or changed are mounts; therefore it is all quite simple */

            this.mnuCtxVolumeExplore.Enabled = this.mnuCtxVolumeDeleteMountPoint.Enabled = (this._SelectedMountPoint != null);
            // Worked example: a selected volume mounted at a drive letter enables Explore,
            // Dismount and Change Drive Letter and disables Mount; one mounted at a non-drive path
            // enables Explore and Dismount only; one without a mount point enables only Mount;
            // with no selection all four are disabled.
            this.mnuCtxVolumeAddMountPoint.Enabled = (lstVolume.SelectedItems.Count > 0 && this._SelectedMountPoint == null);
            // Change Drive Letter needs a drive-type mount point, because the change dialog offers
            // drive letters only.
            this.mnuCtxVolumeChangeMountPoint.Enabled = (this._SelectedMountPoint != null && this._SelectedMountPoint.MountPointType == MountPointType.Drive);
        }

        /// <summary>
        /// Handles the Click event of the mnuCtxVolumeDeleteMountPoint control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void mnuCtxVolumeDeleteMountPoint_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(this, string.Format(CultureInfo.CurrentCulture, "Are you sure you want to delete \"{0}\"?", this._SelectedMountPoint.MountPointName), Assembly.GetExecutingAssembly().GetName().Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
            {
                // After deleting, the field is cleared and then set to the first mount point the
                // volume still lists, if any, so the cell and the menus follow the volume.
                this._SelectedMountPoint.Delete();
                this._SelectedMountPoint = null;

                /* NOTE: Making sure if more than one mount point; then update col */
                foreach (var item in this._SelectedVhdVolume.VhdMountPoints)
                {
                    this._SelectedMountPoint = item;
                    break;
                }
                
                // The cell shows that first remaining mount point, or is emptied when the volume
                // lists none, in which case only Mount stays enabled.
                lstVolume.SelectedItems[0].SubItems[MOUNTPOINTCOLUMN].Text = (this._SelectedMountPoint != null) ? this._SelectedMountPoint.MountPointName : string.Empty;
                this.SetVolumeContextMenuState();
            }
        }

        /// <summary>
        /// Handles the Click event of the mnuCtxVolumeChangeMountPoint control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void mnuCtxVolumeChangeMountPoint_Click(object sender, EventArgs e)
        {
            frmMountPoint dlgMount = new frmMountPoint();
            // The current letter is passed in so the dialog can include it among the choices,
            // since it is still in use until it is deleted below.
            dlgMount.DriveLetterToBeIncluded = this._SelectedMountPoint.MountPointName;
            dlgMount.SelectionMode = MountPointSelectModes.DriveLetter;

            if (dlgMount.ShowDialog(this) == DialogResult.OK)
            {
                // Kept so the old mount point can be added back if adding the new one fails.
                VhdMountPoint previousMountPoint = this._SelectedMountPoint;

                /* delete existing mount point */
                this._SelectedMountPoint.Delete();

                /* add new mount point */
                try
                {
                    // The old mount point has already been deleted at this point; the dialog's
                    // choice becomes the selected mount point and is added to the volume.
                    this._SelectedMountPoint = dlgMount.SelectedMountPoint;
                    this._SelectedVhdVolume.AddMountPoint(this._SelectedMountPoint);

                    lstVolume.SelectedItems[0].SubItems[MOUNTPOINTCOLUMN].Text = this._SelectedMountPoint.MountPointName;
                    this.SetVolumeContextMenuState();
                }
                catch (Exception ex)
                {
                    Logger.Write(ex);

                    MessageBox.Show(this, ex.Message, Assembly.GetExecutingAssembly().GetName().Name, MessageBoxButtons.OK, MessageBoxIcon.Error);

                    // The previous mount point is put back, so the volume keeps the one the list shows.
                    this._SelectedMountPoint = previousMountPoint;
                    this._SelectedVhdVolume.AddMountPoint(previousMountPoint);
                }
            }

            dlgMount.Dispose();
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged 
        /// resources; <c>false</c> to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // components holds the designer-created components such as the two context menus;
            // disposing it releases them along with the form.
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmAttach));
            this.mnu = new System.Windows.Forms.ToolStrip();
            this.dlgFileOpen = new System.Windows.Forms.OpenFileDialog();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.editToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.lblNoVhd = new System.Windows.Forms.Label();
            this.lstVHD = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.mnuStripVhd = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.label1 = new System.Windows.Forms.Label();
            this.lblNoVolume = new System.Windows.Forms.Label();
            this.lstVolume = new System.Windows.Forms.ListView();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader9 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader7 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.mnuStripVolume = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.lblVolumeHeading = new System.Windows.Forms.Label();
            this.mnuAttach = new System.Windows.Forms.ToolStripButton();
            this.mnuDetach = new System.Windows.Forms.ToolStripButton();
            this.picWaitVhd = new System.Windows.Forms.PictureBox();
            this.mnuCtxDetach = new System.Windows.Forms.ToolStripMenuItem();
            this.picWaitVolume = new System.Windows.Forms.PictureBox();
            this.mnuCtxVolumeAddMountPoint = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuCtxVolumeDeleteMountPoint = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuCtxVolumeChangeMountPoint = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuCtxVolumeExplore = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuStripAttach = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuExit = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuRefresh = new System.Windows.Forms.ToolStripMenuItem();
            this.hyperVBackupToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.performanceWindowsBackupToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuAbout = new System.Windows.Forms.ToolStripMenuItem();
            this.picBanner = new System.Windows.Forms.PictureBox();
            this.mnu.SuspendLayout();
            this.menuStrip1.SuspendLayout();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.mnuStripVhd.SuspendLayout();
            this.mnuStripVolume.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picWaitVhd)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picWaitVolume)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picBanner)).BeginInit();
            this.SuspendLayout();
            // 
            // mnu
            // 
            this.mnu.BackColor = Color.FromArgb(190, 218, 255);
            this.mnu.GripMargin = new System.Windows.Forms.Padding(0, 0, 0, 0);
            this.mnu.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.mnu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuAttach,
            this.mnuDetach});
            this.mnu.Location = new System.Drawing.Point(0, 24);
            this.mnu.Name = "mnu";
            this.mnu.Padding = new System.Windows.Forms.Padding(0, 0, 0, 0);
            this.mnu.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this.mnu.Size = new System.Drawing.Size(971, 25);
            this.mnu.TabIndex = 1;
            // 
            // dlgFileOpen
            // 
            this.dlgFileOpen.DefaultExt = "vhd";
            this.dlgFileOpen.Filter = "VHD Files|*.vhd";
            // 
            // menuStrip1
            // 
            this.menuStrip1.BackColor = Color.FromArgb(183, 208, 248);
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.editToolStripMenuItem,
            this.toolsToolStripMenuItem,
            this.helpToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(971, 24);
            this.menuStrip1.TabIndex = 3;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuStripAttach,
            this.toolStripSeparator1,
            this.mnuExit});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
            this.fileToolStripMenuItem.Text = "&File";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(106, 6);
            // 
            // editToolStripMenuItem
            // 
            this.editToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuRefresh});
            this.editToolStripMenuItem.Name = "editToolStripMenuItem";
            this.editToolStripMenuItem.Size = new System.Drawing.Size(39, 20);
            this.editToolStripMenuItem.Text = "&Edit";
            // 
            // toolsToolStripMenuItem
            // 
            this.toolsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.hyperVBackupToolStripMenuItem,
            this.performanceWindowsBackupToolStripMenuItem});
            this.toolsToolStripMenuItem.Name = "toolsToolStripMenuItem";
            this.toolsToolStripMenuItem.Size = new System.Drawing.Size(48, 20);
            this.toolsToolStripMenuItem.Text = "&Tools";
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuAbout});
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
            this.helpToolStripMenuItem.Text = "&Help";
            // 
            // splitContainer1
            // 
            this.splitContainer1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.splitContainer1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.splitContainer1.Location = new System.Drawing.Point(3, 53);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.lblNoVhd);
            this.splitContainer1.Panel1.Controls.Add(this.picWaitVhd);
            this.splitContainer1.Panel1.Controls.Add(this.lstVHD);
            this.splitContainer1.Panel1.Controls.Add(this.label1);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.lblNoVolume);
            this.splitContainer1.Panel2.Controls.Add(this.picWaitVolume);
            this.splitContainer1.Panel2.Controls.Add(this.lstVolume);
            this.splitContainer1.Panel2.Controls.Add(this.lblVolumeHeading);
            this.splitContainer1.Size = new System.Drawing.Size(964, 199);
            this.splitContainer1.SplitterDistance = 307;
            this.splitContainer1.SplitterWidth = 3;
            this.splitContainer1.TabIndex = 4;
            // 
            // lblNoVhd
            // 
            this.lblNoVhd.AutoSize = true;
            this.lblNoVhd.BackColor = Color.White;
            this.lblNoVhd.Font = new System.Drawing.Font("Microsoft Sans Serif", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblNoVhd.ForeColor = System.Drawing.Color.Silver;
            this.lblNoVhd.Location = new System.Drawing.Point(84, 60);
            this.lblNoVhd.Name = "lblNoVhd";
            this.lblNoVhd.Size = new System.Drawing.Size(134, 18);
            this.lblNoVhd.TabIndex = 5;
            this.lblNoVhd.Text = "No VHD\'s attached";
            this.lblNoVhd.Visible = false;
            // 
            // lstVHD
            // 
            this.lstVHD.Activation = System.Windows.Forms.ItemActivation.OneClick;
            this.lstVHD.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lstVHD.BackColor = Color.White;
            this.lstVHD.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2});
            this.lstVHD.ContextMenuStrip = this.mnuStripVhd;
            this.lstVHD.FullRowSelect = true;
            this.lstVHD.HideSelection = false;
            this.lstVHD.Location = new System.Drawing.Point(0, 27);
            this.lstVHD.MultiSelect = false;
            this.lstVHD.Name = "lstVHD";
            this.lstVHD.ShowGroups = false;
            this.lstVHD.Size = new System.Drawing.Size(303, 168);
            this.lstVHD.TabIndex = 3;
            this.lstVHD.UseCompatibleStateImageBehavior = false;
            this.lstVHD.View = System.Windows.Forms.View.Details;
            this.lstVHD.SelectedIndexChanged += new System.EventHandler(this.lstVHD_SelectedIndexChanged);
            this.lstVHD.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.lstVHD_ColumnClick);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Path";
            this.columnHeader1.Width = 212;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Capacity";
            this.columnHeader2.Width = 67;
            // 
            // mnuStripVhd
            // 
            this.mnuStripVhd.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuCtxDetach});
            this.mnuStripVhd.Name = "mnuStripVhd";
            this.mnuStripVhd.Size = new System.Drawing.Size(112, 26);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.BackColor = Color.FromArgb(66, 113, 195);
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.ForeColor = System.Drawing.Color.White;
            this.label1.Location = new System.Drawing.Point(2, 6);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(117, 16);
            this.label1.TabIndex = 2;
            this.label1.Text = "Attached VHD\'s";
            // 
            // lblNoVolume
            // 
            this.lblNoVolume.AutoSize = true;
            this.lblNoVolume.BackColor = Color.White;
            this.lblNoVolume.Font = new System.Drawing.Font("Microsoft Sans Serif", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblNoVolume.ForeColor = System.Drawing.Color.Silver;
            this.lblNoVolume.Location = new System.Drawing.Point(281, 62);
            this.lblNoVolume.Name = "lblNoVolume";
            this.lblNoVolume.Size = new System.Drawing.Size(88, 18);
            this.lblNoVolume.TabIndex = 11;
            this.lblNoVolume.Text = "No volumes";
            this.lblNoVolume.Visible = false;
            // 
            // lstVolume
            // 
            this.lstVolume.Activation = System.Windows.Forms.ItemActivation.OneClick;
            this.lstVolume.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lstVolume.BackColor = Color.White;
            this.lstVolume.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader3,
            this.columnHeader5,
            this.columnHeader9,
            this.columnHeader7,
            this.columnHeader4});
            this.lstVolume.ContextMenuStrip = this.mnuStripVolume;
            this.lstVolume.FullRowSelect = true;
            this.lstVolume.HideSelection = false;
            this.lstVolume.Location = new System.Drawing.Point(0, 27);
            this.lstVolume.MultiSelect = false;
            this.lstVolume.Name = "lstVolume";
            this.lstVolume.ShowGroups = false;
            this.lstVolume.Size = new System.Drawing.Size(651, 168);
            this.lstVolume.TabIndex = 9;
            this.lstVolume.UseCompatibleStateImageBehavior = false;
            this.lstVolume.View = System.Windows.Forms.View.Details;
            this.lstVolume.SelectedIndexChanged += new System.EventHandler(this.lstVolume_SelectedIndexChanged);
            this.lstVolume.DoubleClick += new System.EventHandler(this.lstVolume_DoubleClick);
            this.lstVolume.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.lstVolume_ColumnClick);
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Volume";
            this.columnHeader3.Width = 220;
            // 
            // columnHeader5
            // 
            this.columnHeader5.Text = "Partition";
            this.columnHeader5.Width = 123;
            // 
            // columnHeader9
            // 
            this.columnHeader9.Text = "Drive/Path";
            this.columnHeader9.Width = 133;
            // 
            // columnHeader7
            // 
            this.columnHeader7.Text = "File System";
            this.columnHeader7.Width = 91;
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "Capacity";
            this.columnHeader4.Width = 66;
            // 
            // mnuStripVolume
            // 
            this.mnuStripVolume.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuCtxVolumeAddMountPoint,
            this.mnuCtxVolumeDeleteMountPoint,
            this.mnuCtxVolumeChangeMountPoint,
            this.toolStripSeparator3,
            this.mnuCtxVolumeExplore});
            this.mnuStripVolume.Name = "mnuStripVolume";
            this.mnuStripVolume.Size = new System.Drawing.Size(179, 98);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(175, 6);
            // 
            // lblVolumeHeading
            // 
            this.lblVolumeHeading.AutoSize = true;
            this.lblVolumeHeading.BackColor = Color.FromArgb(66, 113, 195);
            this.lblVolumeHeading.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblVolumeHeading.ForeColor = System.Drawing.Color.White;
            this.lblVolumeHeading.Location = new System.Drawing.Point(2, 6);
            this.lblVolumeHeading.Name = "lblVolumeHeading";
            this.lblVolumeHeading.Size = new System.Drawing.Size(68, 16);
            this.lblVolumeHeading.TabIndex = 8;
            this.lblVolumeHeading.Text = "Volumes";
            // 
            // mnuAttach
            // 
            this.mnuAttach.Enabled = false;
            this.mnuAttach.Image = Melretro.Windows.HyperVVhd.Explorer.Properties.Resources.AttachImage;
            this.mnuAttach.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.mnuAttach.Name = "mnuAttach";
            this.mnuAttach.Size = new System.Drawing.Size(62, 22);
            this.mnuAttach.Text = "&Attach";
            this.mnuAttach.Click += new System.EventHandler(this.mnuAttach_Click);
            // 
            // mnuDetach
            // 
            this.mnuDetach.Enabled = false;
            this.mnuDetach.Image = Melretro.Windows.HyperVVhd.Explorer.Properties.Resources.DetachImage;
            this.mnuDetach.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.mnuDetach.Name = "mnuDetach";
            this.mnuDetach.Size = new System.Drawing.Size(64, 22);
            this.mnuDetach.Text = "&Detach";
            this.mnuDetach.Click += new System.EventHandler(this.mnuDetach_Click);
            // 
            // picWaitVhd
            // 
            this.picWaitVhd.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.picWaitVhd.BackColor = Color.White;
            this.picWaitVhd.Image = Melretro.Windows.HyperVVhd.Explorer.Properties.Resources.WaitImage;
            this.picWaitVhd.Location = new System.Drawing.Point(136, 82);
            this.picWaitVhd.Name = "picWaitVhd";
            this.picWaitVhd.Size = new System.Drawing.Size(30, 30);
            this.picWaitVhd.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.picWaitVhd.TabIndex = 4;
            this.picWaitVhd.TabStop = false;
            this.picWaitVhd.Visible = false;
            // 
            // mnuCtxDetach
            // 
            this.mnuCtxDetach.Enabled = false;
            this.mnuCtxDetach.Image = Melretro.Windows.HyperVVhd.Explorer.Properties.Resources.DetachImage;
            this.mnuCtxDetach.Name = "mnuCtxDetach";
            this.mnuCtxDetach.Size = new System.Drawing.Size(111, 22);
            this.mnuCtxDetach.Text = "Detach";
            this.mnuCtxDetach.Click += new System.EventHandler(this.mnuDetach_Click);
            // 
            // picWaitVolume
            // 
            this.picWaitVolume.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.picWaitVolume.BackColor = Color.White;
            this.picWaitVolume.Image = Melretro.Windows.HyperVVhd.Explorer.Properties.Resources.WaitImage;
            this.picWaitVolume.Location = new System.Drawing.Point(310, 82);
            this.picWaitVolume.Name = "picWaitVolume";
            this.picWaitVolume.Size = new System.Drawing.Size(30, 30);
            this.picWaitVolume.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.picWaitVolume.TabIndex = 10;
            this.picWaitVolume.TabStop = false;
            this.picWaitVolume.Visible = false;
            // 
            // mnuCtxVolumeAddMountPoint
            // 
            this.mnuCtxVolumeAddMountPoint.Enabled = false;
            this.mnuCtxVolumeAddMountPoint.Image = global::Melretro.Windows.HyperVVhd.Explorer.Properties.Resources.AddMountPointImage;
            this.mnuCtxVolumeAddMountPoint.Name = "mnuCtxVolumeAddMountPoint";
            this.mnuCtxVolumeAddMountPoint.Size = new System.Drawing.Size(178, 22);
            this.mnuCtxVolumeAddMountPoint.Text = "Mount";
            this.mnuCtxVolumeAddMountPoint.Click += new System.EventHandler(this.mnuCtxVolumeAddMountPoint_Click);
            // 
            // mnuCtxVolumeDeleteMountPoint
            // 
            this.mnuCtxVolumeDeleteMountPoint.Enabled = false;
            this.mnuCtxVolumeDeleteMountPoint.Image = global::Melretro.Windows.HyperVVhd.Explorer.Properties.Resources.DismountImage;
            this.mnuCtxVolumeDeleteMountPoint.Name = "mnuCtxVolumeDeleteMountPoint";
            this.mnuCtxVolumeDeleteMountPoint.Size = new System.Drawing.Size(178, 22);
            this.mnuCtxVolumeDeleteMountPoint.Text = "Dismount";
            this.mnuCtxVolumeDeleteMountPoint.Click += new System.EventHandler(this.mnuCtxVolumeDeleteMountPoint_Click);
            // 
            // mnuCtxVolumeChangeMountPoint
            // 
            this.mnuCtxVolumeChangeMountPoint.Enabled = false;
            this.mnuCtxVolumeChangeMountPoint.Image = global::Melretro.Windows.HyperVVhd.Explorer.Properties.Resources.ChangeDriveLetterImage;
            this.mnuCtxVolumeChangeMountPoint.Name = "mnuCtxVolumeChangeMountPoint";
            this.mnuCtxVolumeChangeMountPoint.Size = new System.Drawing.Size(178, 22);
            this.mnuCtxVolumeChangeMountPoint.Text = "Change Drive Letter";
            this.mnuCtxVolumeChangeMountPoint.Click += new System.EventHandler(this.mnuCtxVolumeChangeMountPoint_Click);
            // 
            // mnuCtxVolumeExplore
            // 
            this.mnuCtxVolumeExplore.Enabled = false;
            this.mnuCtxVolumeExplore.Image = global::Melretro.Windows.HyperVVhd.Explorer.Properties.Resources.ExploreImage;
            this.mnuCtxVolumeExplore.Name = "mnuCtxVolumeExplore";
            this.mnuCtxVolumeExplore.Size = new System.Drawing.Size(178, 22);
            this.mnuCtxVolumeExplore.Text = "Explore...";
            this.mnuCtxVolumeExplore.Click += new System.EventHandler(this.mnuCtxVolumeExplore_Click);
            // 
            // mnuStripAttach
            // 
            this.mnuStripAttach.Enabled = false;
            this.mnuStripAttach.Image = global::Melretro.Windows.HyperVVhd.Explorer.Properties.Resources.AttachImage;
            this.mnuStripAttach.Name = "mnuStripAttach";
            this.mnuStripAttach.Size = new System.Drawing.Size(109, 22);
            this.mnuStripAttach.Text = "&Attach";
            this.mnuStripAttach.Click += new System.EventHandler(this.mnuAttach_Click);
            // 
            // mnuExit
            // 
            this.mnuExit.Image = ((System.Drawing.Image)(resources.GetObject("mnuExit.Image")));
            this.mnuExit.Name = "mnuExit";
            this.mnuExit.Size = new System.Drawing.Size(109, 22);
            this.mnuExit.Text = "E&xit";
            this.mnuExit.Click += new System.EventHandler(this.mnuExit_Click);
            // 
            // mnuRefresh
            // 
            this.mnuRefresh.Enabled = false;
            this.mnuRefresh.Image = ((System.Drawing.Image)(resources.GetObject("mnuRefresh.Image")));
            this.mnuRefresh.Name = "mnuRefresh";
            this.mnuRefresh.ShortcutKeys = System.Windows.Forms.Keys.F5;
            this.mnuRefresh.Size = new System.Drawing.Size(132, 22);
            this.mnuRefresh.Text = "&Refresh";
            this.mnuRefresh.Click += new System.EventHandler(this.mnuRefresh_Click);
            // 
            // hyperVBackupToolStripMenuItem
            // 
            this.hyperVBackupToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("hyperVBackupToolStripMenuItem.Image")));
            this.hyperVBackupToolStripMenuItem.Name = "hyperVBackupToolStripMenuItem";
            this.hyperVBackupToolStripMenuItem.Size = new System.Drawing.Size(245, 22);
            this.hyperVBackupToolStripMenuItem.Text = "Hyper-V Backup...";
            this.hyperVBackupToolStripMenuItem.Click += new System.EventHandler(this.hyperVBackupToolStripMenuItem_Click);
            // 
            // performanceWindowsBackupToolStripMenuItem
            // 
            this.performanceWindowsBackupToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("performanceWindowsBackupToolStripMenuItem.Image")));
            this.performanceWindowsBackupToolStripMenuItem.Name = "performanceWindowsBackupToolStripMenuItem";
            this.performanceWindowsBackupToolStripMenuItem.Size = new System.Drawing.Size(245, 22);
            this.performanceWindowsBackupToolStripMenuItem.Text = "Performance Windows Backup...";
            this.performanceWindowsBackupToolStripMenuItem.Click += new System.EventHandler(this.performanceWindowsBackupToolStripMenuItem_Click);
            // 
            // mnuAbout
            // 
            this.mnuAbout.Image = ((System.Drawing.Image)(resources.GetObject("mnuAbout.Image")));
            this.mnuAbout.Name = "mnuAbout";
            this.mnuAbout.Size = new System.Drawing.Size(107, 22);
            this.mnuAbout.Text = "&About";
            this.mnuAbout.Click += new System.EventHandler(this.mnuAbout_Click);
            // 
            // picBanner
            // 
            this.picBanner.Image = Melretro.Windows.HyperVVhd.Explorer.Properties.Resources.BrandName;
            this.picBanner.Location = new System.Drawing.Point(896, 0);
            this.picBanner.Name = "picBanner";
            this.picBanner.Size = new System.Drawing.Size(75, 24);
            this.picBanner.TabIndex = 5;
            this.picBanner.TabStop = false;
            this.picBanner.Click += new System.EventHandler(this.picBanner_Click);
            // 
            // frmAttach
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = Color.FromArgb(66, 113, 195);
            this.ClientSize = new System.Drawing.Size(971, 256);
            this.Controls.Add(this.picBanner);
            this.Controls.Add(this.mnu);
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.menuStrip1);
            this.DoubleBuffered = true;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip1;
            this.MinimumSize = new System.Drawing.Size(400, 250);
            this.Name = "frmAttach";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Text = "Melretro Hyper-V VHD Explorer";
            this.Load += new System.EventHandler(this.frmAttach_Load);
            this.mnu.ResumeLayout(false);
            this.mnu.PerformLayout();
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel1.PerformLayout();
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            this.splitContainer1.ResumeLayout(false);
            this.mnuStripVhd.ResumeLayout(false);
            this.mnuStripVolume.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picWaitVhd)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picWaitVolume)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picBanner)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        /// <summary>
        /// Index of the Drive/Path column in lstVolume, whose columns are Volume, Partition,
        /// Drive/Path, File System and Capacity.
        /// </summary>
        private const int MOUNTPOINTCOLUMN = 2;
        /// <summary>
        /// Index of the Path column in lstVHD, used by Explore for the file-name match.
        /// </summary>
        private const int VHDFILENAMECOLUMN = 0;
        /// <summary>
        /// Index of the Capacity column in lstVHD, filled when a placeholder row becomes a real
        /// one.
        /// </summary>
        private const int VHDSIZECOLUMN = 1;
        /// <summary>
        /// Prefix of placeholder rows during an attach; lstVHD_SelectedIndexChanged deselects any
        /// row whose text contains it.
        /// </summary>
        private const string ATTACHING = "Attaching";

        /// <summary>
        /// Kept as given; the parser reads the copy in _Args.
        /// </summary>
        ReadOnlyCollection<string> _CommandLineArgs;
        /// <summary>
        /// Null until CommandLineArgs is set; ProcessCommandLineArgs returns at once when it is
        /// null or empty.
        /// </summary>
        string[] _Args;
        /// <summary>
        /// The -e arguments whose file has no row yet.
        /// </summary>
        Arguments _ExploreArguments;

        /// <summary>
        /// Installed as ListViewItemSorter on lstVHD and lstVolume in the constructor.
        /// </summary>
        ListViewColumnSorter _VHDColumnSorter;
        ListViewColumnSorter _VolumeColumnSorter;

        /// <summary>
        /// Set by each successful PopulateVhdInformation; the attach, detach and selection handlers
        /// look disks up through it, so it is null until the first load completes.
        /// </summary>
        VhdInfo _VhdInfo;
        /// <summary>
        /// Disk, volume and mount point chosen in the lists; each is reset when the level above
        /// changes, and SetVolumeContextMenuState reads the mount point.
        /// </summary>
        VhdDisk _SelectedVhdDisk;
        VhdVolume _SelectedVhdVolume;
        VhdMountPoint _SelectedMountPoint;

        /// <summary>
        /// Container for components that need disposal, created in InitializeComponent and disposed
        /// in Dispose.
        /// </summary>
        System.ComponentModel.IContainer components;
        private System.Windows.Forms.ToolStrip mnu;
        private System.Windows.Forms.ToolStripButton mnuAttach;
        private System.Windows.Forms.ToolStripButton mnuDetach;
        private System.Windows.Forms.OpenFileDialog dlgFileOpen;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem mnuAbout;
        private System.Windows.Forms.ToolStripMenuItem mnuExit;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ListView lstVHD;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ToolStripMenuItem editToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem mnuRefresh;
        private System.Windows.Forms.ToolStripMenuItem toolsToolStripMenuItem;
        private System.Windows.Forms.ContextMenuStrip mnuStripVhd;
        private System.Windows.Forms.ToolStripMenuItem mnuCtxDetach;
        private System.Windows.Forms.ToolStripMenuItem mnuStripAttach;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.PictureBox picWaitVhd;
        private System.Windows.Forms.Label lblNoVhd;
        private System.Windows.Forms.ToolStripMenuItem hyperVBackupToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem performanceWindowsBackupToolStripMenuItem;
        private System.Windows.Forms.ContextMenuStrip mnuStripVolume;
        private System.Windows.Forms.ToolStripMenuItem mnuCtxVolumeAddMountPoint;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStripMenuItem mnuCtxVolumeExplore;
        private System.Windows.Forms.ToolStripMenuItem mnuCtxVolumeDeleteMountPoint;
        private System.Windows.Forms.ToolStripMenuItem mnuCtxVolumeChangeMountPoint;
        private System.Windows.Forms.Label lblNoVolume;
        private System.Windows.Forms.PictureBox picWaitVolume;
        private System.Windows.Forms.ListView lstVolume;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.ColumnHeader columnHeader5;
        private System.Windows.Forms.ColumnHeader columnHeader9;
        private System.Windows.Forms.ColumnHeader columnHeader7;
        private System.Windows.Forms.ColumnHeader columnHeader4;
        private System.Windows.Forms.Label lblVolumeHeading;
        private System.Windows.Forms.PictureBox picBanner;
    }
}
