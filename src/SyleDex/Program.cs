/*
 * Starts the program: enables visual styles, then runs the main window until it closes.
 */
using System.Windows.Forms;

namespace SyleDex
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new Main());
        }
    }
}
