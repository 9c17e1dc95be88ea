/*
 * Reports a preferred size for its text measured on one line, plus padding and a 2-pixel margin,
 * ignoring the proposed size.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PelmeVia.Remote
{
    internal sealed class SingleLineCaption : Label
    {
        public override Size GetPreferredSize(Size proposedSize)
        {
            Size measured = TextRenderer.MeasureText(Text ?? string.Empty, Font, Size.Empty,
                TextFormatFlags.SingleLine);
            return new Size(measured.Width + Padding.Horizontal + 2,
                measured.Height + Padding.Vertical);
        }
    }
}
