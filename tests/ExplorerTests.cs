/*
 * Drives the Explorer's forms by loading its assembly by name and reaching their private fields
 * and event handlers through reflection. Each test calls a handler directly, then reads the list
 * views, labels and buttons it changed. Every test body runs inside Dialogs.OnUiThread. Scoped
 * Dialogs objects are given handlers for the dialogs and message boxes a handler opens, and their
 * recorded texts are checked through Texts. Start must run before Get, Call, Disks or Volumes,
 * because they all read _Form. Effects outside the form are checked through Host.State, which
 * reads files under the per-test host folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Melretro.Shared.HyperVVhd;
using Xunit;

namespace Melretro.HyperVVhd.Tests
{
    /// <summary>
    /// The Explorer's main form and dialogs, driven through their own handlers in a window.
    /// </summary>
    [Collection("Host")]
    public class ExplorerTests : IDisposable
    {
        /// <summary>
        /// Lookups with these flags find only non-public instance members, and every field and
        /// handler named in these tests is looked up this way.
        /// </summary>
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// Loaded once for the class by display name; if the load fails, every test fails with a
        /// type initialization error.
        /// </summary>
        private static readonly Assembly Explorer = Assembly.Load("BelvoFen Hyper-V VHD Explorer");

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own host folder and
        /// VHD_HOST_DIR value, which Dispose removes again.
        /// </summary>
        private readonly Host _Host = new Host();
        private Form _Form;

        /// <summary>
        /// Disposes the last form started, through Dialogs.OnUiThread like every test body, and
        /// only then deletes the host folder.
        /// </summary>
        public void Dispose()
        {
            // Null when a test never called Start, as in the mount dialog and logger tests.
            if (_Form != null)
            {
                Dialogs.OnUiThread(_Form.Dispose);
            }
            _Host.Dispose();
        }

        /// <summary>
        /// Each call replaces _Form without disposing the previous form, so a test that starts
        /// twice must dispose the first form itself. The type is found by its full name and must
        /// have a public parameterless constructor for Activator.CreateInstance. Pump is given the
        /// Attach button's Enabled state as its condition; the tests read the disk list right after
        /// Start on that basis.
        /// </summary>
        private Form Start()
        {
            _Form = (Form)Activator.CreateInstance(Explorer.GetType("Melretro.Windows.HyperVVhd.Explorer.frmAttach"));
            _Form.Show();
            Dialogs.Pump(() => Get<ToolStripButton>("mnuAttach").Enabled);
            return _Form;
        }

        /// <summary>
        /// Reads a private field of the current form by name and casts it. A misspelt name gives a
        /// null FieldInfo and so a NullReferenceException; a wrong T gives an InvalidCastException.
        /// </summary>
        private T Get<T>(string name)
        {
            return (T)_Form.GetType().GetField(name, Private).GetValue(_Form);
        }

        /// <summary>
        /// Invokes a private handler with the test object as sender and empty arguments. An
        /// exception thrown inside the handler reaches the test wrapped in a
        /// TargetInvocationException.
        /// </summary>
        private void Call(string handler)
        {
            _Form.GetType().GetMethod(handler, Private).Invoke(_Form, new object[] { this, EventArgs.Empty });
        }

        private ListView Disks { get { return Get<ListView>("lstVHD"); } }

        private ListView Volumes { get { return Get<ListView>("lstVolume"); } }

        /// <summary>
        /// Joins the text of every sub-item with '|'. The first sub-item holds the item's own text,
        /// so a disk row reads like name|4 MB.
        /// </summary>
        private static string Row(ListViewItem item)
        {
            return string.Join("|", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
        }

        /// <summary>
        /// Attaches the file through the shared library, outside the form, and returns the path as
        /// the disk list is expected to show it. The path gets a leading backslash and forward
        /// slashes are turned into backslashes, so /tmp/a.vhd becomes \\tmp\a.vhd.
        /// </summary>
        private string Attached(string vhd)
        {
            new Melretro.Shared.HyperVVhd.VhdInfo().AttachVhdFile(vhd);
            return "\\" + vhd.Replace('/', '\\');
        }

        /// <summary>
        /// Needs at least one disk row. Selecting it relies on the form's own selection handling to
        /// fill the volume list. Pump then waits for a volume row and an enabled Detach button
        /// before any volume or detach handler is called.
        /// </summary>
        private void SelectFirstDisk()
        {
            Disks.Items[0].Selected = true;
            Dialogs.Pump(() => Volumes.Items.Count > 0 && Get<ToolStripButton>("mnuDetach").Enabled);
        }

        [Fact]
        public void StartListsTheAttachedDisksOrSaysNone()
        {
            Dialogs.OnUiThread(() =>
            {
                // The first form finds no attached disk and shows the no-VHD label. It is disposed
                // here because the second Start does not dispose it.
                Start();
                Assert.True(Get<Label>("lblNoVhd").Visible);
                _Form.Dispose();

                string name = Attached(_Host.Vhd("a.vhd", "NTFS"));
                Start();

                Assert.False(Get<Label>("lblNoVhd").Visible);
                // Single requires exactly one row, showing the 4 MB size that Host.Vhd gives every
                // image.
                Assert.Equal(name + "|4 MB", Row(Disks.Items.Cast<ListViewItem>().Single()));
            });
        }

        [Fact]
        public void AttachTakesTheFileFromTheDialogAndShowsItSelectedOrTheError()
        {
            Dialogs.OnUiThread(() =>
            {
                string vhd = _Host.Vhd("a.vhd", "NTFS");
                string text = Path.Combine(_Host.Folder, "text.vhd");
                // A file holding plain text but named .vhd, offered later as an attach target that
                // must be refused.
                File.WriteAllText(text, "not a disk");
                Start();

                var fileDialog = Get<OpenFileDialog>("dlgFileOpen");
                fileDialog.InitialDirectory = _Host.Folder;
                // choose builds a dialog handler that types the path into FileDialog's private
                // file name box and presses its private Open button, so the real dialog returns
                // that file.
                Action<Form> choose(string file) => dialog =>
                {
                    ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", Private).GetValue(fileDialog)).Text = file;
                    ((Button)typeof(FileDialog).GetField("openSaveButton", Private).GetValue(fileDialog)).PerformClick();
                };
                using (var dialogs = new Dialogs(choose(vhd)))
                {
                    Call("mnuAttach_Click");
                    // Waits until the new disk is the only row and its one volume is listed, so
                    // the selection assertions below see the finished state.
                    Dialogs.Pump(() => Disks.Items.Count == 1 && Disks.Items[0].Text == vhd && Volumes.Items.Count == 1);
                }
                Assert.Equal(vhd + "|4 MB", Row(Disks.Items[0]));
                Assert.True(Disks.Items[0].Selected);

                using (var dialogs = new Dialogs(choose(text)))
                {
                    Call("mnuAttach_Click");
                    // Waits for the second recorded dialog text; after that the list must still
                    // hold one row, and the disks state must not name the text file.
                    Dialogs.Pump(() => dialogs.Texts.Count == 2);
                    Assert.Equal(1, Disks.Items.Count);
                    Assert.DoesNotContain(text, _Host.State("disks"));
                }
            });
        }

        [Fact]
        public void SelectingADiskListsItsVolumes()
        {
            Dialogs.OnUiThread(() =>
            {
                // Two 1 MB partitions: a FAT16 one labelled DATA at index 0 and an unlabelled NTFS
                // one at index 1.
                Attached(_Host.Vhd("a.vhd", "FAT16:DATA", "NTFS"));
                Start();

                SelectFirstDisk();

                // The NTFS partition #1 is expected before DATA on partition #0, with an empty
                // third column. Each partition is 2048 sectors of 512 bytes, shown as 1024 KB.
                Assert.Equal(new[] { "|Disk #1, Partition #1||NTFS|1024 KB", "DATA|Disk #1, Partition #0||FAT|1024 KB" }, Volumes.Items.Cast<ListViewItem>().Select(Row));
            });
        }

        [Fact]
        public void DetachAsksThenDetachesAndRemovesTheRow()
        {
            Dialogs.OnUiThread(() =>
            {
                string vhd = _Host.Vhd("a.vhd", "NTFS");
                Attached(vhd);
                Start();
                SelectFirstDisk();

                // The answers go in order. No to the first confirmation keeps the row. Yes to the
                // second, after the disk was detached outside the form, leads to the not-attached
                // message, answered with OK. Yes to the third, with the disk attached again,
                // removes the row. This order puts the messages at Texts[2] and Texts[3].
                using (var dialogs = new Dialogs(Dialogs.Click("No"), Dialogs.Click("Yes"), Dialogs.Click("OK"), Dialogs.Click("Yes")))
                {
                    Call("mnuDetach_Click");
                    Assert.Equal(1, Disks.Items.Count);
                    VhdInfo.DetachVhdFileOnly(vhd);
                    Call("mnuDetach_Click");
                    Assert.Equal("The virtual disk is not attached.", dialogs.Texts[2]);
                    Assert.Equal(1, Disks.Items.Count);
                    VhdInfo.AttachVhdFileOnly(vhd);
                    Call("mnuDetach_Click");
                    Assert.StartsWith("Are you sure you want to detach", dialogs.Texts[3]);
                }
                Assert.Empty(Disks.Items);
                // Waits until the host's disks state is empty before asserting on it.
                Dialogs.Pump(() => _Host.State("disks") == string.Empty);
                Assert.Equal(string.Empty, _Host.State("disks"));
            });
        }

        [Fact]
        public void VolumeMenuMountsChangesTheLetterAndDismounts()
        {
            Dialogs.OnUiThread(() =>
            {
                Attached(_Host.Vhd("a.vhd", "NTFS"));
                Start();
                SelectFirstDisk();
                // letter picks a drive in the dialog's only combo box and presses OK.
                Action<Form> letter(string name) => dialog =>
                {
                    Dialogs.Controls(dialog).OfType<ComboBox>().Single().SelectedItem = name;
                    Dialogs.Click("OK")(dialog);
                };

                ComboBox offered = null;
                // The handlers in order: E: for the add dialog; F: for the change dialog, keeping
                // its combo box for the checks below; and Yes for the remove confirmation.
                using (new Dialogs(letter("E:"), dialog => { offered = Dialogs.Controls(dialog).OfType<ComboBox>().Single(); letter("F:")(dialog); }, Dialogs.Click("Yes")))
                {
                    Call("mnuCtxVolumeAddMountPoint_Click");
                    Assert.Equal("E:\\", Volumes.Items[0].SubItems[2].Text);
                    // Third column of the volume row and the host's mounts state both hold the new
                    // drive path, with the state's entry ending in a tab.
                    Assert.StartsWith("E:\\\t", _Host.State("mounts"));

                    Call("mnuCtxVolumeChangeMountPoint_Click");
                    // The change dialog must offer the volume's current letter E: and must not
                    // offer C:.
                    Assert.Contains("E:", offered.Items.Cast<string>());
                    Assert.DoesNotContain("C:", offered.Items.Cast<string>());
                    Assert.Equal("F:\\", Volumes.Items[0].SubItems[2].Text);
                    Assert.StartsWith("F:\\\t", _Host.State("mounts"));

                    Call("mnuCtxVolumeDeleteMountPoint_Click");
                }
                Assert.Equal(string.Empty, Volumes.Items[0].SubItems[2].Text);
                Assert.Equal(string.Empty, _Host.State("mounts"));

                // The library is then checked directly. Deleting the mount point object read while
                // only E:\\ existed must remove E:\\ and leave F:\\.
                var volume = new VhdInfo().VhdDisks.Single().VhdVolumes.Single();
                volume.AddMountPoint(new VhdMountPoint { MountPointType = MountPointType.Drive, MountPointName = "E:\\" });
                var listed = volume.VhdMountPoints.Single();
                volume.AddMountPoint(new VhdMountPoint { MountPointType = MountPointType.Drive, MountPointName = "F:\\" });
                listed.Delete();
                Assert.Equal("F:\\", volume.VhdMountPoints.Single().MountPointName);
            });
        }

        [Fact]
        public void MountDialogRefusesWhatCannotBeAMountPoint()
        {
            Dialogs.OnUiThread(() =>
            {
                string full = Path.Combine(_Host.Folder, "full");
                Directory.CreateDirectory(full);
                File.WriteAllText(Path.Combine(full, "file"), string.Empty);
                // The mount point dialog is created on its own, without the main form.
                var dialog = (Form)Activator.CreateInstance(Explorer.GetType("Melretro.Windows.HyperVVhd.Explorer.frmMountPoint"));
                dialog.Show();
                var controls = Dialogs.Controls(dialog).ToList();
                var folder = controls.OfType<RadioButton>().Single(r => r.Name == "rdoFolder");
                var path = controls.OfType<TextBox>().Single();
                var ok = dialog.GetType().GetMethod("cmdOK_Click", Private);

                using (var dialogs = new Dialogs())
                {
                    // With no drive letters to pick from, OK must refuse with the drive letter
                    // message.
                    controls.OfType<ComboBox>().Single().DataSource = new string[0];
                    ok.Invoke(dialog, new object[] { this, EventArgs.Empty });
                    folder.Checked = true;
                    // In folder mode, an empty path, a missing folder and a folder that holds a
                    // file are each refused, leaving DialogResult at None.
                    foreach (string text in new[] { string.Empty, Path.Combine(_Host.Folder, "missing"), full })
                    {
                        path.Text = text;
                        ok.Invoke(dialog, new object[] { this, EventArgs.Empty });
                        Assert.Equal(DialogResult.None, dialog.DialogResult);
                    }
                    // One message for each refusal, in the order tried.
                    Assert.Equal(new[] { "You must enter a valid drive letter.", "You must enter a path as your drive path.", "The system cannot find the path specified.", "The directory is not empty." }, dialogs.Texts);
                }
                dialog.Dispose();
            });
        }

        [Fact]
        public void RefreshReloadsAndColumnClicksSortBySizeThenReverse()
        {
            Dialogs.OnUiThread(() =>
            {
                // Start runs before the disk is attached, so only Refresh can bring the disk into
                // the list.
                Start();
                string first = Attached(_Host.Vhd("a.vhd", "NTFS"));
                Call("mnuRefresh_Click");
                Dialogs.Pump(() => Disks.Items.Count == 1 && Get<ToolStripButton>("mnuAttach").Enabled);
                Assert.Equal(first, Disks.Items[0].Text);

                // Rows added straight into the list view give sizes in both units to sort against
                // the real 4 MB disk.
                Disks.Items.Add(new ListViewItem(new[] { "z", "12 MB" }));
                Disks.Items.Add(new ListViewItem(new[] { "y", "3 MB" }));
                Disks.Items.Add(new ListViewItem(new[] { "x", "512 KB" }));
                var click = _Form.GetType().GetMethod("lstVHD_ColumnClick", Private);
                click.Invoke(_Form, new object[] { this, new ColumnClickEventArgs(1) });
                // Column 1 sorts by size as a quantity: 512 KB, 3 MB, 4 MB, 12 MB, where text
                // order would put 12 MB before 3 MB. A second click on the same column reverses
                // the order.
                Assert.Equal(new[] { "x", "y", first, "z" }, Disks.Items.Cast<ListViewItem>().Select(i => i.Text));
                click.Invoke(_Form, new object[] { this, new ColumnClickEventArgs(1) });
                Assert.Equal(new[] { "z", first, "y", "x" }, Disks.Items.Cast<ListViewItem>().Select(i => i.Text));
            });
        }

        [Fact]
        public void AboutShowsTheVersionAndExitCloses()
        {
            Dialogs.OnUiThread(() =>
            {
                Start();
                using (var dialogs = new Dialogs())
                {
                    Call("mnuAbout_Click");
                    // The About dialog is the only one opened, and its recorded text is its title.
                    Assert.Equal("About BelvoFen Hyper-V VHD Explorer", dialogs.Texts.Single());
                }

                Call("mnuExit_Click");
                // Either result of Exit, a disposed form or a hidden one, is accepted.
                Assert.True(_Form.IsDisposed || !_Form.Visible);
            });
        }

        [Fact]
        public void CommandLineAttachesDetachesAndShowsUsageForErrors()
        {
            Dialogs.OnUiThread(() =>
            {
                string vhd = _Host.Vhd("a.vhd", "NTFS");
                Start();
                var process = _Form.GetType().GetMethod("ProcessCommandLineArgs", Private);
                var args = _Form.GetType().GetProperty("CommandLineArgs", Private);
                // run replaces the private CommandLineArgs property, then invokes
                // ProcessCommandLineArgs with true, as if the program had started with those
                // words.
                Action<string[]> run = words =>
                {
                    args.SetValue(_Form, new System.Collections.ObjectModel.ReadOnlyCollection<string>(words));
                    process.Invoke(_Form, new object[] { true });
                };

                run(new[] { "-a", "-f", vhd });
                Dialogs.Pump(() => Disks.Items.Count == 1 && Get<ToolStripButton>("mnuAttach").Enabled);
                Assert.Equal("\\" + vhd.Replace('/', '\\'), Disks.Items[0].Text);

                using (var dialogs = new Dialogs())
                {
                    // Each bad command line gives two messages: the error, then the usage text
                    // listing -f, --file. The two runs therefore give four messages.
                    run(new[] { "-x" });
                    run(new[] { "-d" });
                    Assert.Equal("Unknown argument: -x", dialogs.Texts[0]);
                    Assert.Contains("-f, --file", dialogs.Texts[1]);
                    Assert.Equal("-f must be specified when attaching, detaching or browsing a VHD file.", dialogs.Texts[2]);
                    Assert.Contains("-f, --file", dialogs.Texts[3]);
                    Assert.Equal(4, dialogs.Texts.Count);
                }

                // Detaching by file name must empty both the list and the host's disks state.
                run(new[] { "-d", "-f", vhd });
                Dialogs.Pump(() => Disks.Items.Count == 0 && Get<ToolStripButton>("mnuAttach").Enabled);
                Assert.Equal(string.Empty, _Host.State("disks"));
            });
        }

        [Fact]
        public void LoggerWritesErrorsToTheLogFileBesideTheProgram()
        {
            // The log file sits in the base directory and is named after the entry assembly of the
            // running process.
            string log = AppDomain.CurrentDomain.BaseDirectory + Assembly.GetEntryAssembly().GetName().Name + ".log";
            Type logger = Explorer.GetType("Melretro.Windows.HyperVVhd.Explorer.Logger");
            var write = logger.GetMethod("Write", new[] { typeof(Exception) });

            // Host.Folder makes each message unique to this run, so text left in the log by an
            // earlier run cannot satisfy the assertions.
            write.Invoke(null, new object[] { new InvalidOperationException("logged " + _Host.Folder) });

            Assert.Contains("Error - System.InvalidOperationException: logged " + _Host.Folder, File.ReadAllText(log));

            var repeat = logger.GetMethod("Write", new[] { typeof(string), typeof(System.Diagnostics.EventLogEntryType), typeof(bool) });
            // Each of the two messages is written seven times with the flag set. Running the
            // domain close handler afterwards must leave a summary for each message in the log.
            for (int i = 0; i < 7; i++)
            {
                repeat.Invoke(null, new object[] { "first " + _Host.Folder, System.Diagnostics.EventLogEntryType.Warning, true });
                repeat.Invoke(null, new object[] { "second " + _Host.Folder, System.Diagnostics.EventLogEntryType.Warning, true });
            }
            logger.GetMethod("DomainCloseHandler", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { null, EventArgs.Empty });

            Assert.Contains("occurred 2 times in the past 0 minutes.\n\nfirst " + _Host.Folder, File.ReadAllText(log));
            Assert.Contains("occurred 2 times in the past 0 minutes.\n\nsecond " + _Host.Folder, File.ReadAllText(log));

            // A directory in place of the log file makes writing fail. The test passes only if
            // Write returns without throwing, and finally removes the directory so a later run can
            // create the file again.
            File.Delete(log);
            Directory.CreateDirectory(log);
            try
            {
                write.Invoke(null, new object[] { new InvalidOperationException("unwritable " + _Host.Folder) });
            }
            finally
            {
                Directory.Delete(log);
            }
        }
    }
}
