/*
 * Runs the Main form's message loop on an STA thread, unless the form is already disposed after
 * construction.
 */
using System;
using System.Windows.Forms;

namespace FairlyUpdater
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            var main = new Main();
            if (!main.IsDisposed)
                Application.Run(main);
        }
    }
}
