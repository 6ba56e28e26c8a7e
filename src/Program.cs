/*
 * Runs the main form in a Windows Forms message loop on a single-threaded apartment thread.
 */
using System;
using System.Windows.Forms;

namespace SollaBex
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SollaBexFrm());
        }
    }
}
