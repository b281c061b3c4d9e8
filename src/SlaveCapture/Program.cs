using System;
using System.Windows.Forms;

namespace SlaveCapture
{
    static class Program
    {
        /// <summary>
        /// Starts the slave in its main window.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormMain());
        }
    }
}
