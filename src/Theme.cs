/*
 * Holds the dark palette and the type scale as static read-only fields, built once when the class
 * is first touched, so every screen shares the same Color and Font instances; Kind maps a small
 * integer code to one of those colors.
 */
using System.Drawing;
using System.IO.Compression;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace CyreVan.AISearch {
 // dark-mode palette + type scale for the search tool
 internal static class Theme {
  public static readonly Color Bg = Color.FromArgb(16, 19, 26);          // page background
  public static readonly Color Surface = Color.FromArgb(25, 30, 40);      // cards, toolbar, pickers
  public static readonly Color Surface2 = Color.FromArgb(34, 41, 53);     // hovered / raised surfaces
  public static readonly Color Line = Color.FromArgb(44, 52, 66);         // hairlines
  public static readonly Color Line2 = Color.FromArgb(60, 70, 86);        // stronger border
  public static readonly Color Text = Color.FromArgb(242, 244, 248);
  public static readonly Color Muted = Color.FromArgb(157, 166, 181);
  public static readonly Color Accent = Color.FromArgb(245, 178, 94);     // warm amber
  public static readonly Color Accent2 = Color.FromArgb(255, 143, 107);   // warm red
  public static readonly Color Good = Color.FromArgb(110, 231, 160);
  public static readonly Color Bad = Color.FromArgb(255, 138, 138);
  public static readonly Color Smoke = Color.FromArgb(94, 214, 140);
  public static readonly Color Sky = Color.FromArgb(124, 196, 255);
  public static readonly Color Pink = Color.FromArgb(255, 154, 200);
  /// <summary>
  /// Codes are checked from 3 down: 3 gives Bad, 2 Good, 1 Accent, and any other value, including
  /// 0, negatives or anything above 3, falls through to Muted; for example Kind(5) returns Muted.
  /// </summary>
  public static Color Kind(int k) { return k==3?Bad:k==2?Good:k==1?Accent:Muted; }

  /// <summary>
  /// Each Font here is one shared instance handed to every caller, so disposing it anywhere would
  /// leave other users holding a disposed font.
  /// </summary>
  public static readonly Font Body = new Font("Segoe UI", 10f);
  public static readonly Font Small = new Font("Segoe UI", 9f);
  public static readonly Font Tiny = new Font("Segoe UI Semibold", 8f);
  public static readonly Font Bold = new Font("Segoe UI Semibold", 10.5f);
  public static readonly Font Title = new Font("Segoe UI Semibold", 12f);
  public static readonly Font H1 = new Font("Segoe UI Semibold", 19f);
  public static readonly Font H2 = new Font("Segoe UI Semibold", 15f);
  public static readonly Font Big = new Font("Segoe UI Semibold", 22f);
  public static readonly Font Icon = new Font("Segoe UI Semibold", 15f);
  public static readonly Font Mono = new Font("Consolas", 9f);
 }
}
