/*
 * Starts the installer window on an STA thread, as WinForms requires.
 */
using System;
using System.Windows.Forms;

namespace CastleFight.Installer
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new InstallerForm());
        }
    }
}
