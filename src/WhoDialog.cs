using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CyreVan.AISearch {
  // Who is using the program: first and last name and a team, asked once on this computer
  // (Ensure) and changed from the "not you?" line (Change). The rules are Who's; this only asks.
  internal class WhoDialog : Form {
    [DllImport("gdi32.dll")] private static extern IntPtr CreateRoundRectRgn(int l, int t, int r, int b, int w, int h);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);

    // Before any window: true at once when the name and team are known, otherwise asks. False
    // (Quit, Esc or close) ends the program before usage tracking starts.
    public static bool Ensure() {
      if (Who.Known) return true;
      using (var d = new WhoDialog("Welcome! Who are you?", "Quit")) {
        // There is no main window yet (in either program), so the dialog stands on its own.
        d.StartPosition = FormStartPosition.CenterScreen;
        d.ShowInTaskbar = true;
        d.Text = "Who are you?";
        if (d.ShowDialog() != DialogResult.OK) return false;
        Who.Set(d.name.Box.Text, Who.Teams[d.team.SelectedIndex]);
        return true;
      }
    }

    // "Not you?": the same questions, filled in; on OK the new name is saved and the usage log
    // starts a new visit when the person really changed.
    public static bool Change(Form owner) {
      using (var d = new WhoDialog("Not you?", "Cancel")) {
        if (d.ShowDialog(owner) != DialogResult.OK) return false;
        string old = Who.Name;
        Who.Set(d.name.Box.Text, Who.Teams[d.team.SelectedIndex]);
        Usage.PersonChanged(old);
        return true;
      }
    }

    private readonly InputBox name;
    private readonly Picker team;
    private readonly Label hint;

    private WhoDialog(string title, string no) {
      FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterParent;
      ShowInTaskbar = false; BackColor = Theme.Bg; Size = new Size(540, 380); Font = Theme.Body;
      Card card = new Card { Dock = DockStyle.Fill, Fill = Theme.Surface, Border = Theme.Accent, Radius = 20, BackColor = Theme.Surface };
      Controls.Add(card);
      card.Controls.Add(new Mascot(0.50f) { Location = new Point(22, 26) });
      card.Controls.Add(new Label { UseMnemonic = false, Text = title, Font = Theme.H2, ForeColor = Theme.Text, BackColor = Theme.Surface, Location = new Point(110, 24), Size = new Size(410, 32) });
      card.Controls.Add(new Label { UseMnemonic = false, Text = "Your first and last name and your team. This computer remembers them.", Font = Theme.Body, ForeColor = Theme.Muted, BackColor = Theme.Surface, Location = new Point(112, 62), Size = new Size(400, 42) });
      card.Controls.Add(new Label { UseMnemonic = false, Text = "NAME", Font = Theme.Tiny, ForeColor = Theme.Muted, BackColor = Theme.Surface, Location = new Point(112, 110), AutoSize = true });
      name = new InputBox("First and last name") { Location = new Point(112, 128), Width = 400 };
      card.Controls.Add(new Label { UseMnemonic = false, Text = "TEAM", Font = Theme.Tiny, ForeColor = Theme.Muted, BackColor = Theme.Surface, Location = new Point(112, 184), AutoSize = true });
      team = new Picker { Location = new Point(112, 202), Size = new Size(400, 44) };
      team.Items.AddRange(Who.Teams);
      hint = new Label { UseMnemonic = false, Font = Theme.Small, ForeColor = Theme.Bad, BackColor = Theme.Surface, Location = new Point(112, 254), Size = new Size(400, 22) };
      // A saved name is offered again; a saved team no longer listed is left unpicked.
      Who.Load();
      name.Box.Text = Who.Name;
      team.SelectedIndex = Array.IndexOf(Who.Teams, Who.Team);
      PillButton b1 = new PillButton("OK", BtnKind.Primary) { Location = new Point(340, 314), Size = new Size(172, 44) };
      PillButton b2 = new PillButton(no, BtnKind.Secondary) { Location = new Point(184, 314), Size = new Size(150, 44) };
      b1.Click += (s, e) => Done();
      b2.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
      card.Controls.Add(name); card.Controls.Add(team); card.Controls.Add(hint); card.Controls.Add(b1); card.Controls.Add(b2);
      name.Box.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { Done(); e.Handled = e.SuppressKeyPress = true; } };
      team.SelectedIndexChanged += (s, e) => hint.Text = "";
      name.Box.TextChanged += (s, e) => hint.Text = "";
      KeyPreview = true;
      KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
      HandleCreated += (s, e) => DarkMode.Window(this);
      Shown += (s, e) => { name.Box.Focus(); name.Box.SelectAll(); };
      // Region keeps its own copy, so the handle is deleted here.
      IntPtr rgn = CreateRoundRectRgn(0, 0, Width + 1, Height + 1, 40, 40);
      Region = Region.FromHrgn(rgn);
      DeleteObject(rgn);
    }

    // OK only with a name Who accepts and a team; otherwise the dialog stays and says why.
    private void Done() {
      if (!Who.Valid(name.Box.Text)) { hint.Text = "Please type your first and last name."; name.Box.Focus(); return; }
      if (team.SelectedIndex < 0) { hint.Text = "Please pick your team."; team.Focus(); return; }
      DialogResult = DialogResult.OK;
      Close();
    }
  }
}
