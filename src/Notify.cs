using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CyreVan.AISearch
{
    /// <summary> Tells the user when a search they walked away from is done. </summary>
    internal static class Notify
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO { public uint cbSize; public IntPtr hwnd; public uint dwFlags, uCount, dwTimeout; }

        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        /// <summary>
        /// Returns at once when f is already the active form. Any error is swallowed, so a notice
        /// that fails never breaks the caller.
        /// </summary>
        public static void Done(Form f, string title, string text, bool ok, Action onClick = null)
        {
            try
            {
                if (Form.ActiveForm == f) return;
                var fi = new FLASHWINFO
                {
                    cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO)),
                    hwnd = f.Handle,
                    dwFlags = 15, uCount = 0, dwTimeout = 0, // FLASHW_ALL | FLASHW_TIMERNOFG
                };
                FlashWindowEx(ref fi);
                // A new tray icon is made for each call and kept until the timer below removes it or
                // the window closes.
                var ni = new NotifyIcon { Icon = f.Icon ?? SystemIcons.Information, Visible = true, Text = "AI Search" };
                ni.BalloonTipClicked += (s, e) =>
                {
                    try
                    {
                        // A minimized window is restored first, so that Activate brings it into
                        // view.
                        if (f.WindowState == FormWindowState.Minimized) f.WindowState = FormWindowState.Normal;
                        f.Activate();
                        if (onClick != null) onClick();
                    }
                    catch { }
                };
                ni.ShowBalloonTip(8000, title, text, ok ? ToolTipIcon.Info : ToolTipIcon.Warning);
                // The icon stays for 15 s, past the 8 s balloon, so a late click still works; then
                // the timer removes it and disposes both.
                var t = new Timer { Interval = 15000 };
                t.Tick += (s, e) => { t.Stop(); t.Dispose(); ni.Visible = false; ni.Dispose(); };
                t.Start();
                // The icon is the program's: closing the window removes it at once, before Mono's
                // X11 connection goes, instead of leaving it to the finalizer.
                f.FormClosed += (s, e) => { t.Dispose(); ni.Visible = false; ni.Dispose(); };
            }
            catch { }
        }
    }
}
