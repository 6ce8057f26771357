using System;
using System.IO;
using System.Security.Permissions;
using System.Text;
using System.Management;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Melretro.Shared.HyperVVhd
{
    /// <summary>
    /// Provide utility functionality for hyper-v virtual vhd manipulation.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// Byte scale.
        /// </summary>
        private const int SCALE = 1024;

        /// <summary>
        /// Execute WQL on local computer.
        /// </summary>
        /// <param name="wql">WQL.</param>
        /// <returns></returns>
        [SecurityPermission(SecurityAction.Demand)]
        internal static ManagementObjectCollection ExecuteWql(string wql)
        {
            // Privileges and impersonation are enabled so volume and disk queries run with the
            // caller's rights.
            ConnectionOptions options = new ConnectionOptions();

            options.EnablePrivileges = true;
            options.Impersonation = ImpersonationLevel.Impersonate;

            ManagementScope scope = new ManagementScope(@"root\CIMV2", options);
            
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(wql)))
            {
                // The collection is returned after the searcher is disposed; callers own it and
                // dispose it in their own using blocks.
                return searcher.Get();
            }
        }

        /// <summary>
        /// Formats the given bytes to a human readable string.
        /// </summary>
        /// <param name="bytes">The bytes.</param>
        /// <returns>The given bytes to a human readable string.</returns>
        [SecurityPermission(SecurityAction.Demand)]
        internal static string FormatBytes(double bytes)
        {
            string[] Suffix = { "GB", "MB", "KB", "Bytes" };

            // Starts at 1024^3 so the first suffix tried is GB, then divides by 1024 for each
            // smaller unit.
            long denominator = (long)Math.Pow(SCALE, Suffix.Length - 1);
            foreach (string s in Suffix)
            {
                // Strictly greater, so exactly 1024 bytes prints as "1024 Bytes" rather than "1
                // KB"; 0 or a negative size falls through to "0 Bytes".
                if (bytes > denominator)
                {
                    // For example 1610612736 bytes divided by 1073741824 gives "1.5 GB"; the ##.##
                    // format drops trailing zeros and the decimal separator follows the current
                    // culture.
                    return string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:##.##} {1}", decimal.Divide((decimal)bytes, denominator), s);
                }
                denominator /= SCALE;
            }
            return "0 Bytes";
        }

        /// <summary>
        /// Executes a command terminal.
        /// </summary>
        /// <param name="command">Command to run on terminal.</param>
        /// <returns>Output of the executed command.</returns>
        [SecurityPermission(SecurityAction.Demand)]
        public static string ExecuteLocalNtCommand(string command)
        {
            string output = string.Empty;
            using (TempFileCollection tempFiles = new TempFileCollection())
            {
                string tempBatchFile = Path.GetRandomFileName();
                tempBatchFile = string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    @"{0}\{1}",
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    Path.ChangeExtension(tempBatchFile, ".bat"));

                // Registered with keepFile false so disposing the collection deletes the batch
                // file after the command has run.
                tempFiles.AddFile(tempBatchFile, false);

                string[] ntCommands = new string[]
                {
                    command
                };

                // The command goes into a batch file so that cmd /C runs it as a whole line
                // without further quoting.
                File.WriteAllLines(tempBatchFile, ntCommands, System.Text.Encoding.ASCII);

                // Verb is ignored when UseShellExecute is false, so the process runs with the
                // caller's own rights.
                ProcessStartInfo processStartInfo = new ProcessStartInfo(
                        "cmd.exe",
                        string.Format(
                            System.Globalization.CultureInfo.CurrentCulture,
                            @"/C ""{0}""",
                            tempBatchFile))
                {
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    LoadUserProfile = false,
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    Verb = "runas"
                };

                using Process p = Process.Start(processStartInfo);

                // Both streams are read to their end, standard error in the background, before
                // waiting for exit, so output larger than a pipe buffer cannot block the child.
                System.Threading.Tasks.Task<string> error = p.StandardError.ReadToEndAsync();
                output = p.StandardOutput.ReadToEnd();
                while (!p.HasExited)
                {
                    System.Threading.Thread.Sleep(0);
                }

                // Standard error is appended after standard output, not interleaved.
                output += error.Result;
            }
            return output;
        }

        /// <summary>
        /// Create the shell integration registry
        /// </summary>
        public static void setRegistry(RegistryKey uninstallKey)
        {                     
            try
            {
                string installLocation = (string)uninstallKey.GetValue("InstallLocation");
                // Each CreateSubKey builds one level of the path; only the Command keys get a
                // default value.
                RegistryKey vhdextension = Registry.ClassesRoot.CreateSubKey(".vhd");
                vhdextension = Registry.ClassesRoot.CreateSubKey(".vhd\\shell");
                vhdextension = Registry.ClassesRoot.CreateSubKey(".vhd\\shell\\VHD Attach");
                vhdextension = Registry.ClassesRoot.CreateSubKey(".vhd\\shell\\VHD Attach\\Command");
                // The empty value name sets the key's default, which Explorer runs with %1
                // replaced by the quoted file path. The program's path is quoted too, as the
                // install location and the program's name hold spaces.
                string attachvhdfilecommand = "\"" + installLocation + "\\BelvoFen Hyper-V VHD Console\" -s -a -f \"%1\"";
                vhdextension.SetValue("", attachvhdfilecommand);

                vhdextension = Registry.ClassesRoot.CreateSubKey(".vhd\\shell\\VHD Detach");
                vhdextension = Registry.ClassesRoot.CreateSubKey(".vhd\\shell\\VHD Detach\\Command");
                string detachvhdfilecommand = "\"" + installLocation + "\\BelvoFen Hyper-V VHD Console\" -s -d -f \"%1\"";
                vhdextension.SetValue("", detachvhdfilecommand);

                vhdextension = Registry.ClassesRoot.CreateSubKey(".vhd\\shell\\VHD Explore");
                vhdextension = Registry.ClassesRoot.CreateSubKey(".vhd\\shell\\VHD Explore\\Command");
                string explorevhdfilecommand = "\"" + installLocation + "\\BelvoFen Hyper-V VHD Console\" -s -e -f \"%1\"";
                vhdextension.SetValue("", explorevhdfilecommand);
            }
            catch (Exception)
            {
                // Any failure, including lack of rights to write under HKEY_CLASSES_ROOT, only
                // shows a message and does not throw.
                MessageBox.Show("Could not write the registry for setting shell extensions");
            }
        }
        /// <summary>
        /// Register Shell Integration registry settings.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand)]
        public static void RegisterRegistrySettings()
        {
            try
            {
                // The native uninstall key is checked first, then the 32-bit view under
                // Wow6432Node.
                RegistryKey uninstallKey = null;
                // set the shell integration registry tag values.
                if((uninstallKey = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Belvofen-VHD-Explorer")) != null)
                {
                     setRegistry(uninstallKey);
                }
                else if ((uninstallKey = Registry.LocalMachine.OpenSubKey("Software\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Belvofen-VHD-Explorer")) != null)
                {
                     setRegistry(uninstallKey);
                }
                else
                {
                    MessageBox.Show("Could not open the registry for adding shell extensions");
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Could not open the registry for adding shell extensions");
            }
            
        }

    }
}
