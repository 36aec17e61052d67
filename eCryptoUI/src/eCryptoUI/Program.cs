/*
 * Enables visual styles, then runs MainForm's message loop on an STA thread until the form closes.
 */
using System;
using System.Windows.Forms;

namespace eCryptoUI
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
