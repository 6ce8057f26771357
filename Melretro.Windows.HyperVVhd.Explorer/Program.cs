/*
 * Starts the program as a single-instance Windows Forms application once VhdInfo reports the OS as
 * supported, and sends unhandled exceptions from any thread to the logger.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using System.Threading;
using Melretro.Shared.HyperVVhd;
using CommandLine;
using Microsoft.VisualBasic.ApplicationServices;

namespace Melretro.Windows.HyperVVhd.Explorer
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main( string[] args )
        {
            // On an unsupported OS only a notice is shown, and nothing else is set up.
            if( !VhdInfo.IsOSSupported )
            {
                MessageBox.Show( null,
                "The functionality that this program provides is not supported on the current OS.",
                Assembly.GetExecutingAssembly().GetName().Name,
                MessageBoxButtons.OK, MessageBoxIcon.Information );
                return;
            }

            // The handlers are attached before the controller runs so exceptions from any form get
            // logged; both skip ThreadAbortException.
            AppDomain.CurrentDomain.UnhandledException += new System.UnhandledExceptionEventHandler( UnhandledExceptionHandler );

            Application.ThreadException += new ThreadExceptionEventHandler( ThreadExceptionHandler );
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault( false );

            SingleInstanceController controller = new SingleInstanceController();

            // Run blocks until the application exits; a later launch hands its arguments to this
            // instance instead of opening a second window.
            controller.Run( args );
        }

        private static void UnhandledExceptionHandler( Object sender, System.UnhandledExceptionEventArgs e )
        {
            if( !( e.ExceptionObject is ThreadAbortException ) )
            {
                Logger.Write( ( Exception )e.ExceptionObject );
            }
        }

        static void ThreadExceptionHandler( Object sender, ThreadExceptionEventArgs e )
        {
            if( !( e.Exception is ThreadAbortException ) )
            {
                Logger.Write( e.Exception );
            }
        }
    }
}
