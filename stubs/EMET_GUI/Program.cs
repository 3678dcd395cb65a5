// Stand-in for the configuration GUI (README): a window titled EMET_GUI.
using System;
using System.Windows.Forms;

namespace EMET_GUI
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.Run(new Form { Text = "EMET_GUI" });
        }
    }
}
