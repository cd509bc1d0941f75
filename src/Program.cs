using System;
namespace HIDBootLoader
{
    static class Program
    {
        /// <summary>
        /// The main entry point: opens the main window.
        /// </summary>
        [STAThread]
        static void Main()
        {
            System.Windows.Forms.Application.Run(new Form1());
        }
    }
}
