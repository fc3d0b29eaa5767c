using System;
using System.Windows.Forms;

namespace MultiFlightCompanion
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.Run(new CompanionApp());
        }
    }
}
