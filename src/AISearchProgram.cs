using System;

namespace CyreVan.AISearch
{
    // The start of AI Search. The same sources make FACTS Codes, whose start is Program.
    internal static class AISearchProgram
    {
        [STAThread]
        static int Main(string[] args)
        {
            // The AI assistant starts this program as its tool server and reads stdout as the
            // protocol, so this comes before any window, the who-are-you dialog and usage tracking.
            if (args.Length > 0 && args[0] == "--mcp") return Mcp.Serve(args);
            if (args.Length > 0 && args[0] == "--selftest")
            {
                string report;
                bool ok = SelfTest.Run(out report);
                Console.Out.Write(report);
                return ok ? 0 : 1;
            }
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            if (!WhoDialog.Ensure()) return 0;
            Usage.Start("AI Search (desktop)");
            try { System.Windows.Forms.Application.Run(new MainForm()); }
            finally { Usage.Stop(); }
            return 0;
        }
    }
}
