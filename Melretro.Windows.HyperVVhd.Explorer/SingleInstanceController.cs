/*
 * Keeps one running instance: the first launch creates the main form with its arguments, and each
 * later launch brings that form forward and has it process the new command line.
 */
using System;
using Microsoft.VisualBasic.ApplicationServices;
using Melretro.Windows.HyperVVhd.Explorer;

namespace Melretro.Windows.HyperVVhd.Explorer
{
    class SingleInstanceController : WindowsFormsApplicationBase
    {
        public SingleInstanceController()
        {
            this.IsSingleInstance = true;
            this.StartupNextInstance += new StartupNextInstanceEventHandler( this.NextInstanceExists );
        }

        public void NextInstanceExists( Object sender, StartupNextInstanceEventArgs e )
        {
            frmAttach form = MainForm as frmAttach;

            if( form != null )
            {
                form.Activate();
                form.CommandLineArgs = e.CommandLine;
                form.ProcessCommandLineArgs( true );
            }
        }

        protected override void OnCreateMainForm()
        {
            frmAttach form = new frmAttach();
            // The arguments are set before the base class shows the form, so the form has them
            // from its first load.
            form.CommandLineArgs = this.CommandLineArgs;

            this.MainForm = form;
        }
    }
}
