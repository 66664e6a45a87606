/*
 * Starts the setup window with visual styles and runs its message loop until the window closes.
 */
using System;
using System.Windows.Forms;

namespace witnav_setup
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new formSetup());
        }
    }
}
