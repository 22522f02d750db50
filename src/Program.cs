/*
 * Starts the launcher by running its window on an STA UI thread.
 */
using System;
using System.Windows.Forms;

namespace Multifus.Launcher
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.Run(new LaunchWindow());
        }
    }
}
