using System.Drawing;
using System.Windows.Forms;

namespace CyreVan.AISearch {
  // The base of the owner-drawn controls (Avatar, FanProgress, Picker, RowList, MiniCheck,
  // Mascot, PillButton and the like). "Smooth" means no flicker: the subclasses paint everything in
  // OnPaint from Width and Height, FanProgress about 30 times a second, so painting is double
  // buffered and a resize repaints. Anti-aliasing is set per paint by Draw.Smooth.
  internal class SmoothControl : Control {
    public SmoothControl() {
      SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
        | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
      // Rounded controls sit straight on cards that only paint their Fill; a transparent
      // background lets the card show in the corners. Callers that want an opaque one set it.
      BackColor = Color.Transparent;
    }
  }
}
