/*
 * Console entry point that parses switches into an Arguments object and runs each requested VHD
 * action. Each action prints "busy...", runs a BusyAnimation while the shared library call works,
 * then stops the spinner and moves the cursor to column 0 so later output overwrites the busy
 * text. Parser errors print their message plus usage. Other exceptions, including those rethrown
 * by Attach and Detach, print only their message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using CommandLineParser.Arguments;
using Melretro.Shared.HyperVVhd;

// ReSharper disable LocalizableElement
namespace Melretro.Windows.HyperVVhd.Console
{
    static class Program
    {
        static void Main(string[] args)
        {
            // Prints a blank line, then the usage text. It is used by the help switch, by the
            // missing -f check and by parse errors.
            Action<CommandLineParser.CommandLineParser> show_help_screen = p =>
                                                  {
                                                      WriteLine();
                                                      p.ShowUsage();
                                                  };

            CommandLineParser.CommandLineParser parser = new CommandLineParser.CommandLineParser();
            Arguments arguments = new Arguments();

            parser.ExtractArgumentAttributes(arguments);

            try
            {
                // Fills the Arguments fields from the attributes read at the line above. Invalid
                // input raises CommandLineException, which lands in the first catch.
                parser.ParseCommandLine(args);

                //required parameters
                if (arguments.Attach || arguments.Detach || arguments.Explore)
                {
                    if (arguments.File == null)
                    {
                        WriteLine(@"-f must be specified when attaching, detaching or browsing a VHD file.");
                        show_help_screen(parser);
                        return;
                    }
                }

                // The switches are not exclusive: every flag that is set runs, in this order. For
                // example, attach plus explore attaches first and then opens the volumes.
                if (arguments.Attach)
                    Attach(arguments);

                if (arguments.Detach)
                    Detach(arguments);

                if (arguments.Explore)
                    Explore(arguments);

                if (arguments.List)
                    List();

                if (arguments.Help)
                    show_help_screen(parser);

                if (arguments.Version)
                    Version();

                if (arguments.Register)
                    Utility.RegisterRegistrySettings();
            }
            catch (CommandLineParser.Exceptions.CommandLineException ex)
            {
                WriteLine(ex.Message);
                show_help_screen(parser);
            }
            catch (Exception ex)
            {
                // No usage text is shown here, since the command line itself parsed correctly.
                WriteLine(ex.Message);
            }

            //pause if the user entered the command line
            if(arguments.ShellIntegration && System.Console.CursorTop == 1)
            {
                // Reached only with ShellIntegration set and the cursor on buffer row 1, as after
                // a single output line in a new console window.
                WriteLine(@"hit key to exit...");
                System.Console.Read();
            }
        }

        /// <summary>
        /// Lists all attached vhd disks, volumes and mount points
        /// </summary>
        private static void List()
        {
            // Disposing the animation at the end of the using block releases its BackgroundWorker.
            using(var b = new BusyAnimation())
            {
                bool any_disks = false;

                var fcolor = System.Console.ForegroundColor;
                try
                {
                    System.Console.Write("busy...");
                    b.Start();

                    VhdInfo vhd_info = new VhdInfo(); //this class does all the work for us

                    b.Stop();
                    // Column 0 lets the first disk line overwrite the "busy..." text on the same
                    // row.
                    System.Console.CursorLeft = 0;

                    // Prints a tree of disks, volumes and mount points, indented one tab per level
                    // and colored green, yellow and cyan.
                    foreach (VhdDisk disk in vhd_info.VhdDisks)
                    {
                        any_disks = true;

                        System.Console.ForegroundColor = ConsoleColor.Green;
                        WriteLine("File: {0}\t{1}", disk.FileName, disk.SizeFormatted);

                        foreach (VhdVolume volume in disk.VhdVolumes)
                        {
                            System.Console.ForegroundColor = ConsoleColor.Yellow;
                            WriteLine("\tVolume: {0}\t{1}\t{2}", volume.VolumeLabel,
                                              volume.PartitionName,
                                              volume.SizeFormatted);

                            foreach (VhdMountPoint point in volume.VhdMountPoints)
                            {
                                System.Console.ForegroundColor = ConsoleColor.Cyan;
                                WriteLine("\t\tMount Point: {0}", point.MountPointName);
                            }
                        }
                    }
                }
                finally
                {
                    // Stopping again here ends the spinner even if the enumeration throws. After a
                    // normal stop, IsBusy is already false, so this call returns at once.
                    b.Stop();
                    System.Console.CursorLeft = 0;
                }

                //restore the color
                System.Console.ForegroundColor = fcolor;

                // any_disks stays false when VhdDisks yields nothing, which gives the empty
                // message instead of a blank listing.
                if (!any_disks)
                {
                    WriteLine("File system has no attached VHD files.");
                }
            }
        }

        /// <summary>
        /// Attaches the vhd to the local file system
        /// </summary>
        /// <param name="arguments"></param>
        private static void Attach(Arguments arguments)
        {
            using (var b = new BusyAnimation())
            {
                try
                {
                    System.Console.Write("busy...");
                    b.Start();

                    // The library call runs on this thread while the spinner draws on its worker.
                    VhdInfo.AttachVhdFileOnly(arguments.File.FullName);

                    b.Stop();
                    System.Console.CursorLeft = 0;
                    WriteLine(@"VHD file '{0}' attached successfully.", arguments.File.FullName);
                }
                catch (Win32Exception wex)
                {
                    b.Stop();
                    System.Console.CursorLeft = 0;
                    // A Win32 error with native code 22 is reported as an already attached file.
                    // Any other code is rethrown to Main.
                    if (wex.NativeErrorCode == 22)
                    {
                        WriteLine(@"Virtual VHD file '{0}' is already attached to file system.", arguments.File.FullName);
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (Exception)
                {
                    // The spinner is stopped before rethrowing so that Main's error message is not
                    // drawn over by it.
                    b.Stop();
                    System.Console.CursorLeft = 0;
                    //unexpected exception; just pass it on
                    throw;
                }
            }
        }

        /// <summary>
        /// Detaches the vhd from the local file system
        /// </summary>
        /// <param name="arguments"></param>
        private static void Detach(Arguments arguments)
        {
            using (var b = new BusyAnimation())
            {
                try
                {
                    System.Console.Write("busy...");
                    b.Start();

                    VhdInfo.DetachVhdFileOnly(arguments.File.FullName);

                    b.Stop();
                    System.Console.CursorLeft = 0;
                    WriteLine(@"Virtual VHD file '{0}' detached successfully.", arguments.File.FullName);
                }
                catch (NotSupportedException)
                {
                    // A NotSupportedException from the detach call is reported as "not attached"
                    // and not passed on.
                    b.Stop();
                    System.Console.CursorLeft = 0;
                    WriteLine(@"Virtual VHD file '{0}' is not attached to file system.", arguments.File.FullName);
                }
                catch (Exception)
                {
                    b.Stop();
                    System.Console.CursorLeft = 0;
                    //unexpected exception; just pass it on
                    throw;
                }
            }
        }

        /// <summary>
        /// Opens explorer for the specified attached disk
        /// </summary>
        /// <param name="arguments"></param>
        private static void Explore(Arguments arguments)
        {
            using (var b = new BusyAnimation())
            {
                try
                {
                    System.Console.Write("busy...");
                    b.Start();

                    VhdInfo vhd_info = new VhdInfo();
                    try
                    {
                        // The lookup throws KeyNotFoundException when the file is not among the
                        // attached disks. In that case it is attached through the same instance,
                        // and the lookup below runs again.
                        vhd_info.VhdDisk(arguments.File.FullName);
                    }
                    catch (KeyNotFoundException)
                    {
                        vhd_info.AttachVhdFile(arguments.File.FullName);
                    }

                    VhdDisk vhd_disk = vhd_info.VhdDisk(arguments.File.FullName);

                    foreach (VhdVolume volume in vhd_disk.VhdVolumes)
                    {
                        // exists becomes true if the volume has at least one mount point. The loop
                        // stops after the first one.
                        bool exists = false;
                        foreach (VhdMountPoint point in volume.VhdMountPoints)
                        {
                            exists = true;
                            break;
                        }

                        //add a drive letter mount point
                        if (!exists)
                        {
                            // Takes the first available letter that is neither A: nor B:
                            // (case-insensitive). For example, a list of A:, B:, F: gives "F:\" as
                            // both device id and name. If no letter qualifies, the volume gets no
                            // mount point and nothing is opened for it.
                            foreach (string drive_letter in VhdInfo.GetAvailableDriveLetters())
                            {
                                if (string.Compare(drive_letter, @"A:", true, System.Globalization.CultureInfo.CurrentCulture) != 0 &&
                                    string.Compare(drive_letter, @"B:", true, System.Globalization.CultureInfo.CurrentCulture) != 0)
                                {
                                    volume.AddMountPoint(new VhdMountPoint
                                    {
                                        MountPointType = MountPointType.Drive,
                                        MountPointDeviceId = drive_letter + @"\",
                                        MountPointName = drive_letter + @"\",
                                    });
                                    break;
                                }
                            }                           
                        }

                        // Only the first mount point of each volume is passed to Process.Start, so
                        // each volume opens at most one window.
                        foreach (VhdMountPoint point in volume.VhdMountPoints)
                        {
                            System.Diagnostics.Process.Start(new ProcessStartInfo(point.MountPointName));
                            break;
                        }
                    }
                }
                finally
                {
                    b.Stop();
                    System.Console.CursorLeft = 0;
                    // Ten blanks cover "busy..." (7 characters) plus the spinner cell at column 7.
                    // They erase that text, because Explore prints nothing else on success.
                    Write(new string(' ', 10));
                    System.Console.CursorLeft = 0;
                }
            }
        }

        /// <summary>
        /// Writes the version of this executable
        /// </summary>
        private static void Version()
        {
            // The version comes from the metadata of the running executable's assembly.
            WriteLine(@"Version: {0}", Assembly.GetExecutingAssembly().GetName().Version.ToString());
        }

        private static void Write(string value)
        {
            System.Console.Write(value);
        }


        private static void WriteLine()
        {
            // Routes through the string overload, so an empty line is written.
            WriteLine(string.Empty);
        }

        private static void WriteLine(string value)
        {
            System.Console.WriteLine(value);
        }

        private static void WriteLine(string value, params object[] args)
        {
            // Forwards the composite format and its arguments to Console.WriteLine; placeholders
            // such as {0} are filled from args.
            System.Console.WriteLine(value, args);
        }

    }
}
