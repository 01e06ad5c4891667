/*
 * Holds a foreground and background colour, both starting as Color.Empty.
 */
using System.Drawing;
using System.Windows.Forms;

namespace VALMELIN
{
    public class ColorPair
    {
         public Color fg, bg;

        public ColorPair() { fg = bg = Color.Empty; }
    }
}
