using System;
using System.Windows.Forms;

namespace SoftKBController
{
    static class Program
    {
        /// <summary>ASUSKBLock.exe: runs the hidden SoftKBController window, as runForm does.</summary>
        [STAThread]
        static void Main()
        {
            // Runs the form on this thread; SetVisibleCore keeps it hidden.
            Application.Run(new SoftKBController());
        }
    }
}
