/*
 * Paints a fixed 54×54 round badge showing one letter in the given tint, using the shared Draw
 * helpers for antialiasing and for the badge itself.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CyreVan.AISearch
{
    /// <summary>Circular badge showing a letter.</summary>
    internal class Avatar : SmoothControl
    {
        private readonly char letter;
        private readonly Color tint;

        public Avatar(char letter, Color tint)
        {
            this.letter = letter;
            this.tint = tint;
            Size = new Size(54, 54);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Draw.Smooth(g);
            // The 2-pixel inset and smaller size keep the badge edge inside the control bounds.
            Draw.AiBadge(g, new RectangleF(2f, 2f, Width - 4.5f, Height - 4.5f), letter.ToString(), true, tint);
        }
    }
}
