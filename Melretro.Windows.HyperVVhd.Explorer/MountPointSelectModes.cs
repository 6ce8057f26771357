/*
 * Flags for which mount point kinds the dialog allows; Any combines both bits.
 */
using System;

namespace Melretro.Windows.HyperVVhd.Explorer
{
    [Flags]
    public enum MountPointSelectModes
    {
        DriveLetter = 1,
        Folder = 2,
        Any = 3
    }
}
