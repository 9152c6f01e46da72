/*
 * Starts the desktop tool: it sets WinForms rendering, returns 0 unless WhoDialog.Ensure succeeds,
 * then runs the FACTS dialog between Usage.Start and a finally-guarded Usage.Stop.
 */
using System;

namespace CyreVan.AISearch
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            if (!WhoDialog.Ensure()) return 0;
            Usage.Start("FACTS Codes (desktop)");
            try { FactsDialog.RunAlone(args); }
            finally { Usage.Stop(); }
            return 0;
        }
    }
}
