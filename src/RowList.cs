/*
 * Draws a scrollable list of rounded rows, painting only the rows inside the visible window, which
 * is offset by a pixel scroll value top. Mouse positions map to rows through At, which adds top.
 * When Removable, the hovered row shows a round remove button; clicking it deletes the row and
 * raises Removed and then Changed. When Selectable, clicks and Up/Down move a selection and raise
 * SelectionChanged, while double-click or Enter raise Activated. ForPath turns a file-system path
 * into a row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CyreVan.AISearch {

  // Virtualized, rounded row list with a slim scrollbar and hover remove
  // buttons — used for both search roots and the documents feed.
  internal class RowList : SmoothControl {
    public class Row {
      /// <summary>
      /// Sub is an optional second line, Badge a short tag that also picks a colour, and Key is not
      /// drawn; ForPath stores the full path in it.
      /// </summary>
      public string Title, Sub, Badge, Key;
    }
    public readonly List<Row> Rows = new List<Row>();
    /// <summary>
    /// Changing RowH does not repaint by itself.
    /// </summary>
    public int RowH = 44;
    public bool Removable, Selectable;
    public event Action<Row> Removed;
    public event Action<Row> Activated;
    public event EventHandler Changed;
    // for Selectable lists: the chosen row
    public event Action<int> SelectionChanged;
    private int selected = -1;
    /// <summary>
    /// The setter stores the value unchecked and repaints without raising SelectionChanged.
    /// </summary>
    public int SelectedIndex { get { return selected; } set { selected = value; Invalidate(); } }
    private void Picked() { if (SelectionChanged != null) SelectionChanged(selected); }
    /// <summary>
    /// top is the scroll offset in pixels from the first row's top edge; wheel and removal keep it
    /// between 0 and MaxTop.
    /// </summary>
    private int hover = -1, top;
    /// <summary>
    /// overX is true while the pointer is over the hovered row's remove button.
    /// </summary>
    private bool overX;

    public RowList() { TabStop = true; Font = Theme.Body; }

    public void SetRows(IEnumerable<Row> rows) {
      Rows.Clear();
      Rows.AddRange(rows);
      // Replacing rows scrolls back to the top and clamps the selection, which becomes -1 when the
      // list is empty.
      top = 0;
      if (Selectable && selected >= Rows.Count) selected = Rows.Count - 1;
      Invalidate();
      if (Changed != null) Changed(this, EventArgs.Empty);
    }
    /// <summary>
    /// Add scrolls so the new last row sits at the bottom: 10 rows of 44 in a 200-tall list give
    /// top = 240.
    /// </summary>
    public void Add(Row r) { Rows.Add(r); top = Math.Max(0, Rows.Count * RowH - Height); Invalidate(); if (Changed != null) Changed(this, EventArgs.Empty); }

    /// <summary>
    /// The largest offset, at which the last row's bottom meets the control's bottom; it is 0 when
    /// all rows fit.
    /// </summary>
    private int MaxTop { get { return Math.Max(0, Rows.Count * RowH - Height); } }
    private int At(Point p) {
      // With top = 50, a point at y=30 maps to (30+50)/44 = row 1.
      int i = (p.Y + top) / RowH;
      return i < 0 || i >= Rows.Count ? -1 : i;
    }
    private RectangleF XBox(int i) {
      float y = i * RowH - top;
      // A 26-pixel square between Width-40 and Width-14, centred in the row; with RowH 44 it sits
      // 9 pixels below the row top.
      return new RectangleF(Width - 40, y + (RowH - 26) / 2f, 26, 26);
    }

    protected override void OnMouseMove(MouseEventArgs e) {
      int i = At(e.Location);
      bool ox = Removable && i >= 0 && XBox(i).Contains(e.Location);
      // The list repaints only when the hovered row or the over-button state changes.
      if (i != hover || ox != overX) { hover = i; overX = ox; Invalidate(); }
      Cursor = i >= 0 && (ox || Selectable) ? Cursors.Hand : Cursors.Default;
      base.OnMouseMove(e);
    }
    protected override void OnMouseLeave(EventArgs e) { hover = -1; overX = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseWheel(MouseEventArgs e) {
      // Each wheel event moves exactly one row whatever the delta's size; a positive delta (wheel
      // up) scrolls toward the top.
      top = Math.Max(0, Math.Min(MaxTop, top - Math.Sign(e.Delta) * RowH));
      Invalidate();
      base.OnMouseWheel(e);
    }
    /// <summary>
    /// Taking focus on press lets the arrow keys reach this list afterwards.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { Focus(); base.OnMouseDown(e); }
    protected override void OnMouseClick(MouseEventArgs e) {
      int i = At(e.Location);
      if (i >= 0 && Removable && XBox(i).Contains(e.Location)) {
        Row r = Rows[i];
        Rows.RemoveAt(i);
        // After a removal the scroll is clamped so no empty space shows below the last row, and
        // the selection, as in SetRows, stays on a row that is still there.
        top = Math.Min(top, MaxTop);
        if (Selectable && selected >= Rows.Count) selected = Rows.Count - 1;
        hover = -1;
        Invalidate();
        // Removed fires after the row is gone, so handlers already see Rows without it.
        if (Removed != null) Removed(r);
        if (Changed != null) Changed(this, EventArgs.Empty);
      } else if (i >= 0 && Selectable) {
        bool changed = selected != i;
        selected = i;
        Invalidate();
        if (changed) Picked();
      }
      base.OnMouseClick(e);
    }
    protected override void OnMouseDoubleClick(MouseEventArgs e) {
      int i = At(e.Location);
      // The first click of a double-click has already selected the row.
      if (i >= 0 && Selectable && Activated != null) Activated(Rows[i]);
      base.OnMouseDoubleClick(e);
    }
    protected override bool IsInputKey(Keys k) {
      if (k == Keys.Up || k == Keys.Down) return true;
      return base.IsInputKey(k);
    }
    protected override void OnKeyDown(KeyEventArgs e) {
      if (Selectable && Rows.Count > 0) {
        int before = selected;
        // From -1, both Down and Up select row 0.
        if (e.KeyCode == Keys.Down) selected = Math.Min(Rows.Count - 1, selected + 1);
        if (e.KeyCode == Keys.Up) selected = Math.Max(0, selected - 1);
        if (selected != before) Picked();
        if (selected >= 0) {
          // Scrolls only as far as needed to show the selected row in full: with RowH 44, Height
          // 200 and top 0, row 5 ends at 264, so top becomes 64.
          if (selected * RowH < top) top = selected * RowH;
          if ((selected + 1) * RowH > top + Height) top = (selected + 1) * RowH - Height;
        }
        // Enter activates after the scroll, so the activated row is visible.
        if (e.KeyCode == Keys.Return && selected >= 0 && Activated != null) Activated(Rows[selected]);
        Invalidate();
      }
      base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      Draw.Smooth(g);
      g.SetClip(new Rectangle(0, 0, Width, Height));
      // With top 100, RowH 44 and Height 200, rows 2 to 6 are drawn, partly visible ones included.
      int first = Math.Max(0, top / RowH), last = Math.Min(Rows.Count - 1, (top + Height) / RowH);
      bool bar = MaxTop > 0;
      // 12 pixels are kept clear for the scrollbar only while the content overflows.
      float w = Width - (bar ? 12 : 2);

      for (int i = first; i <= last; i++) {
        Row row = Rows[i];
        // A 2-pixel inset at top and bottom leaves a 4-pixel gap between rows.
        RectangleF r = new RectangleF(1, i * RowH - top + 2, w - 1, RowH - 4);
        bool sel = Selectable && i == selected;
        if (sel || i == hover) using (GraphicsPath p = Draw.Round(r, 12)) {
          using (SolidBrush b = new SolidBrush(sel ? Draw.Mix(Theme.Surface2, Theme.Accent, 0.1) : Theme.Surface2)) g.FillPath(b, p);
          // a visible selection frame, so the list reads as a real selector
          if (sel) using (Pen pen = new Pen(Theme.Accent, 1.4f)) g.DrawPath(pen, p);
        }
        RectangleF badge = new RectangleF(r.X + 10, r.Y + (r.Height - 26) / 2f, 38, 26);
        bool blank = string.IsNullOrEmpty(row.Badge);
        // Unlisted badges fall back to the accent colour.
        Color bc = row.Badge == "PDF" ? Theme.Bad : row.Badge == "DIR" || row.Badge == "NEW" ? Theme.Sky
                 : row.Badge == "DONE" || row.Badge == "OK" ? Theme.Good : row.Badge == "OLD" ? Theme.Bad : Theme.Accent;
        if (!blank) {
          using (GraphicsPath p = Draw.Round(badge, 8))
          using (SolidBrush b = new SolidBrush(Color.FromArgb(46, bc))) g.FillPath(b, p);
          Draw.Text(g, row.Badge, Theme.Tiny, bc, badge, true, false);
        }

        // a leading mark column keeps titles on one axis, badged or not
        float x = blank ? r.X + 16 : badge.Right + 12;
        // When Removable, 48 pixels are kept for the remove button even on rows that don't show
        // it.
        float tw = r.Right - x - (Removable ? 48 : 12);
        if (string.IsNullOrEmpty(row.Sub))
          Draw.Text(g, row.Title ?? "", Theme.Bold, Theme.Text, new RectangleF(x, r.Y, tw, r.Height), false, false);
        else {
          // two well-separated lines, not one cramped pile
          Draw.Text(g, row.Title ?? "", Theme.Bold, Theme.Text,
            new RectangleF(x, r.Y + 2, tw, r.Height / 2f), false, false);
          Draw.Text(g, row.Sub, Theme.Small, Theme.Muted,
            new RectangleF(x, r.Y + r.Height / 2f - 1, tw, r.Height / 2f), false, false);
        }

        // The remove button appears only on the hovered row and turns red while the pointer is
        // over it.
        if (Removable && i == hover) {
          RectangleF xb = XBox(i);
          using (SolidBrush b = new SolidBrush(overX ? Color.FromArgb(70, Theme.Bad) : Theme.Line))
            g.FillEllipse(b, xb);
          using (Pen pen = new Pen(overX ? Theme.Bad : Theme.Muted, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
            float cx = xb.X + xb.Width / 2, cy = xb.Y + xb.Height / 2;
            g.DrawLine(pen, cx - 4.5f, cy - 4.5f, cx + 4.5f, cy + 4.5f);
            g.DrawLine(pen, cx + 4.5f, cy - 4.5f, cx - 4.5f, cy + 4.5f);
          }
        }
      }

      if (bar) {
        // Thumb length is proportional to the visible share with a minimum of 24, and it moves
        // with top/MaxTop. 10 rows of 44 in a height of 200 give 200*200/440 ≈ 91; at top 120 of
        // MaxTop 240, by ≈ 54.5. The division is only reached while MaxTop > 0.
        float bh = Math.Max(24, Height * Height / (Rows.Count * (float)RowH)), by = (Height - bh) * top / MaxTop;
        using (GraphicsPath p = Draw.Round(new RectangleF(Width - 7, by + 2, 4, bh - 4), 2))
        using (SolidBrush b = new SolidBrush(Theme.Line2)) g.FillPath(b, p);
      }
    }

    // shape a file path as a row
    public static Row ForPath(string p) {
      bool isDir = System.IO.Directory.Exists(p);
      // "report.pdf" gives "PDF"; no extension or one longer than 4 letters becomes "FILE".
      string ext = isDir ? "DIR" : System.IO.Path.GetExtension(p).TrimStart('.').ToUpperInvariant();
      if (ext.Length == 0 || ext.Length > 4) ext = "FILE";
      string name = isDir ? new System.IO.DirectoryInfo(p).Name : System.IO.Path.GetFileName(p);
      // Trailing separators are trimmed so a folder path yields its parent and not itself; a null
      // result leaves the second line empty.
      string parent = System.IO.Path.GetDirectoryName(p.TrimEnd('\\', '/')) ?? "";
      return new Row { Title = name, Sub = (isDir ? "Folder · " : "") + parent, Badge = ext, Key = p };
    }
  }
}
