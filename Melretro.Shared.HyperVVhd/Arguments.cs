/*
 * Declares the command-line options that CommandLineParser fills in: eight on/off switches and one
 * file path. The class attributes require at least one of the eight switches and keep the attach,
 * detach and explore switches apart from the list, help and version switches, so an action can't
 * be mixed with an informational request.
 */
using System;
using System.Collections.Generic;
using CommandLineParser;
using CommandLineParser.Arguments;
using CommandLineParser.Validation;

namespace Melretro.Shared.HyperVVhd
{
    [ArgumentGroupCertification("a,d,e,l,h,v,s,r", EArgumentGroupCondition.AtLeastOneUsed), DistinctGroupsCertification("a,d,e", "l,h,v")]
    public class Arguments
    {
        [SwitchArgument('a', "attach", false, Description = "Attach the VHD file.")]
        public bool Attach
        {
            get;
            set;
        }

        [SwitchArgument('d', "detach", false, Description = "Detach the VHD file.")]
        public bool Detach
        {
            get;
            set;
        }

        [SwitchArgument('e', "explore", false, Description = "Explore the volumes on the VHD file.")]
        public bool Explore
        {
            get;
            set;
        }

        /// <summary>
        /// The parser rejects a path to a missing file. Since f sits in neither group, it may go
        /// with any switch, and on its own it is not enough.
        /// </summary>
        [FileArgument('f', "file", FileMustExist = true, Description = "VHD file to attach or detach.")]
        public System.IO.FileInfo File
        {
            get;
            set;
        }

        [SwitchArgument('h', "help", false, Description = "Display help information.")]
        public bool Help
        {
            get;
            set;
        }

        [SwitchArgument('v', "version", false, Description = "Display version information.")]
        public bool Version
        {
            get;
            set;
        }

        [SwitchArgument('l', "list", false, Description = "List all attached virtual VHD files.")]
        public bool List
        {
            get;
            set;
        }

        /// <summary>
        /// The Explorer verbs that setRegistry writes pass -s together with -a, -d or -e, and -f
        /// for the clicked file.
        /// </summary>
        [SwitchArgument('s', "shell", false, Description = "Shell integration executed command.")]
        public bool ShellIntegration
        {
            get;
            set;
        }

        [SwitchArgument('r', "register", false, Description = "Register shell integration registry settings.")]
        public bool Register
        {
            get;
            set;
        }
    }
}
