using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PelmeVia.Remote {
  /// <summary>
  /// The 112×112 tile that stands for the only connection when the main window becomes a borderless
  /// desktop icon: the RDP icon with the company icon as a badge and the connection name (Text)
  /// under it. The background is painted in TransparentColor, which the form uses as its
  /// TransparencyKey, so only the icon and the caption show on the desktop.
  /// </summary>
  internal sealed class DesktopConnectionIcon : Control {
    public static readonly Color TransparentColor = Color.FromArgb(255, 0, 255);
    private static readonly Color CaptionColor = Color.FromArgb(18, 66, 103);
    private Image _connectionImage;
    private Image _companyImage;

    public DesktopConnectionIcon() {
      SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
        ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
      Dock = DockStyle.Fill;
      TabStop = true;
      BackColor = TransparentColor;
      ForeColor = Color.White;
      Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Keeps copies, since the caller may dispose its images right after the call.
    /// </summary>
    public void SetConnectionImages(Image connection, Image company) {
      var oldConnection = _connectionImage; var oldCompany = _companyImage;
      _connectionImage = OpaqueCopy(connection);
      _companyImage = OpaqueCopy(company);
      if (oldConnection != null) oldConnection.Dispose();
      if (oldCompany != null) oldCompany.Dispose();
      Invalidate();
    }

    /// <summary>
    /// Half-transparent edge pixels would blend with the key colour into a pink fringe, so each
    /// pixel becomes either fully transparent or fully opaque.
    /// </summary>
    private static Image OpaqueCopy(Image image) {
      if (image == null) return null;
      var copy = new Bitmap(image.Width, image.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
      using (var g = Graphics.FromImage(copy)) g.DrawImage(image, 0, 0, image.Width, image.Height);
      for (int y = 0; y < copy.Height; y++)
        for (int x = 0; x < copy.Width; x++) {
          var pixel = copy.GetPixel(x, y);
          copy.SetPixel(x, y, pixel.A < 128 ? Color.Transparent : Color.FromArgb(255, pixel));
        }
      return copy;
    }

    protected override void OnMouseDown(MouseEventArgs e) {
      Focus();
      base.OnMouseDown(e);
    }

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e) {
      var g = e.Graphics;
      g.Clear(TransparentColor);
      g.InterpolationMode = InterpolationMode.NearestNeighbor;
      var icon = new Rectangle((Width - 48) / 2, 6, 48, 48);
      if (_connectionImage != null) g.DrawImage(_connectionImage, icon);
      if (_companyImage != null) g.DrawImage(_companyImage, new Rectangle(icon.Right - 16, icon.Bottom - 16, 22, 22));
      // The caption sits on an opaque plate, so its smoothed text never touches the key colour.
      var caption = new Rectangle(4, icon.Bottom + 6, Width - 8, Height - icon.Bottom - 10);
      using (var plate = new SolidBrush(CaptionColor)) g.FillRectangle(plate, caption);
      TextRenderer.DrawText(g, Text, Font, caption, ForeColor, CaptionColor,
        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
      if (Focused) ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(caption, -1, -1), ForeColor, CaptionColor);
    }

    protected override void Dispose(bool disposing) {
      if (disposing) {
        if (_connectionImage != null) _connectionImage.Dispose();
        if (_companyImage != null) _companyImage.Dispose();
        _connectionImage = _companyImage = null;
      }
      base.Dispose(disposing);
    }
  }
}
