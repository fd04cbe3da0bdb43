// Stand-in for the installed application, which is not part of this project: the setup
// packages it as its payload and launches it. It only opens an empty main window.
using System;
using System.Windows.Forms;

namespace IndependentBooks
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new Form { Text = "Independent Books" });
        }
    }
}
