// Melmedex.UI.Toolkit.Drawing: the toolkit's value types and drawing resources, over System.Drawing.
using System;
using System.IO;
using SD = System.Drawing;

namespace Melmedex.UI.Toolkit.Drawing
{
    /// <summary>
    /// An integer width and height, converted to and from System.Drawing.Size where the toolkit
    /// meets the native controls.
    /// </summary>
    public struct Size
    {
        public Size(int width, int height) { Width = width; Height = height; }
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>
        /// Empty only when both are zero: a 0 by 5 size is not empty.
        /// </summary>
        public bool IsEmpty { get { return Width == 0 && Height == 0; } }
        public static readonly Size Empty = new Size(0, 0);
        /// <summary>
        /// Subtracts each component with no clamping, so results may be negative: (3,4) - (5,1) is
        /// (-2,3).
        /// </summary>
        public static Size operator -(Size a, Size b) { return new Size(a.Width - b.Width, a.Height - b.Height); }
        public static Size operator +(Size a, Size b) { return new Size(a.Width + b.Width, a.Height + b.Height); }
        public static bool operator ==(Size a, Size b) { return a.Width == b.Width && a.Height == b.Height; }
        public static bool operator !=(Size a, Size b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is Size && this == (Size)obj; }
        /// <summary>
        /// Height is shifted into the upper bits so (1,0) and (0,1) hash differently, to 1 and
        /// 65536.
        /// </summary>
        public override int GetHashCode() { return Width ^ (Height << 16); }
        public override string ToString() { return "{Width=" + Width + ", Height=" + Height + "}"; }
        internal SD.Size ToNative() { return new SD.Size(Width, Height); }
        internal static Size From(SD.Size s) { return new Size(s.Width, s.Height); }
    }

    public struct SizeF
    {
        public SizeF(float width, float height) { Width = width; Height = height; }
        public float Width { get; set; }
        public float Height { get; set; }
    }

    public struct Point
    {
        public Point(int x, int y) { X = x; Y = y; }
        public int X { get; set; }
        public int Y { get; set; }
        /// <summary>
        /// Empty only at the origin, both coordinates zero.
        /// </summary>
        public bool IsEmpty { get { return X == 0 && Y == 0; } }
        public static readonly Point Empty = new Point(0, 0);
        /// <summary>A point moved by dx, dy.</summary>
        public static Point Offset(Point p, int dx, int dy) { return new Point(p.X + dx, p.Y + dy); }
        public static bool operator ==(Point a, Point b) { return a.X == b.X && a.Y == b.Y; }
        public static bool operator !=(Point a, Point b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is Point && this == (Point)obj; }
        /// <summary>
        /// Y is shifted 16 bits like Size, so (1,0) hashes to 1 and (0,1) to 65536.
        /// </summary>
        public override int GetHashCode() { return X ^ (Y << 16); }
        public override string ToString() { return "{X=" + X + ",Y=" + Y + "}"; }
        internal SD.Point ToNative() { return new SD.Point(X, Y); }
        internal static Point From(SD.Point p) { return new Point(p.X, p.Y); }
    }

    /// <summary>
    /// Right and Bottom are one past the last pixel, X + Width and Y + Height.
    /// </summary>
    public struct Rectangle
    {
        public Rectangle(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int Left { get { return X; } }
        public int Top { get { return Y; } }
        public int Right { get { return X + Width; } }
        public int Bottom { get { return Y + Height; } }
        /// <summary>
        /// Integer division rounds down for positive sizes: a rectangle at X 10 and 5 wide has its
        /// centre at X 12.
        /// </summary>
        public Point CenterPoint { get { return new Point(X + Width / 2, Y + Height / 2); } }
    }

    /// <summary>
    /// The values match System.Drawing.FontStyle, so Font casts between the two through int;
    /// Default and Plain are both zero.
    /// </summary>
    [Flags]
    public enum FontStyle { Default = 0, Plain = 0, Bold = 1, Italic = 2, Underline = 4, Strikeout = 8 }

    public class Font
    {
        internal readonly SD.Font Native;
        internal Font(SD.Font native) { Native = native; }
        public Font(string familyName, float pointSize) : this(familyName, pointSize, FontStyle.Plain) { }
        public Font(string familyName, float pointSize, FontStyle style)
        {
            // A size of zero or less becomes 1 point, because the native font throws on a
            // non-positive size.
            Native = new SD.Font(familyName, pointSize <= 0 ? 1 : pointSize, (SD.FontStyle)(int)style);
        }
        /// <summary>
        /// Keeps the prototype's family and size but replaces its style rather than adding to it.
        /// </summary>
        public Font(Font prototype, FontStyle style) : this(prototype.FamilyName, prototype.PointSize, style) { }
        public string FamilyName { get { return Native.FontFamily.Name; } }
        /// <summary>
        /// Always in points, whatever unit the native font was made in.
        /// </summary>
        public float PointSize { get { return Native.SizeInPoints; } }
        public FontStyle Style { get { return (FontStyle)(int)Native.Style; } }
    }

    public class Icon
    {
        internal readonly SD.Icon Native;
        public Icon(Image image)
        {
            // Without an image a blank 16 by 16 bitmap is used; with one, the image is copied into
            // a new bitmap to take an icon handle from it.
            var bmp = image != null ? new SD.Bitmap(image.Native) : new SD.Bitmap(16, 16);
            Native = SD.Icon.FromHandle(bmp.GetHicon());
        }
    }

    public static class TextExtensions
    {
        /// <summary>The whole-pixel size of the text in the font.</summary>
        public static Size TextSize(this string text, Font font)
        {
            // Rounds each dimension up so the text fits in whole pixels: 12.2 by 9.8 becomes 13 by
            // 10.
            var s = Graphics.MeasureStringWithNonspecificGraphics(text, font);
            return new Size((int)Math.Ceiling(s.Width), (int)Math.Ceiling(s.Height));
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// A shared 1 by 1 bitmap gives a drawing surface for measuring text without any window or
        /// screen.
        /// </summary>
        private static readonly SD.Bitmap MeasureBitmap = new SD.Bitmap(1, 1);

        /// <summary>Size of the text drawn in the font, measured without a particular device.</summary>
        public static SizeF MeasureStringWithNonspecificGraphics(string text, Font font)
        {
            // Locked because every call uses the same bitmap and GDI+ objects cannot be used from
            // two threads at once.
            lock (MeasureBitmap)
            {
                using (var g = SD.Graphics.FromImage(MeasureBitmap))
                {
                    // Empty text is measured as a single space so the result still has one line's
                    // height; without a font the system default is used.
                    var s = g.MeasureString(string.IsNullOrEmpty(text) ? " " : text, font != null ? font.Native : SD.SystemFonts.DefaultFont);
                    // For empty text the width is then set to 0, keeping only the line height.
                    return new SizeF(string.IsNullOrEmpty(text) ? 0 : s.Width, s.Height);
                }
            }
        }
    }
}

namespace Melmedex.UI.Toolkit
{
    using Melmedex.UI.Toolkit.Drawing;

    /// <summary>A bitmap; a missing picture is a blank (transparent) placeholder.</summary>
    public class Image
    {
        internal readonly SD.Image Native;
        internal Image(SD.Image native) { Native = native; }
        /// <summary>
        /// Sizes below 1 become 1, because a bitmap needs positive dimensions.
        /// </summary>
        public Image(int width, int height) { Native = new SD.Bitmap(Math.Max(1, width), Math.Max(1, height)); }
        public Size Size { get { return Size.From(Native.Size); } }
        /// <summary>
        /// Reads a picture file; the decoded image is copied into a new bitmap before the stream is
        /// closed, since an image read from a stream needs that stream open. Any failure returns a
        /// blank 16 by 16 image instead of throwing.
        /// </summary>
        internal static Image Load(string path)
        {
            try
            {
                using (var stream = File.OpenRead(path))
                    return new Image(new SD.Bitmap(SD.Image.FromStream(stream)));
            }
            catch (Exception) { return new Image(16, 16); }
        }
    }

}

namespace Melmedex.Utilities
{
    /// <summary>An RGBA colour; components are bytes, the F accessors give them as 0..1.</summary>
    public class Color
    {
        /// <summary>
        /// Stored as bytes, each already clamped to 0..255 by the constructors.
        /// </summary>
        private readonly byte _r, _g, _b, _a;
        public Color(int red, int green, int blue) : this(red, green, blue, 255) { }
        public Color(int red, int green, int blue, int alpha)
        {
            // Out-of-range components are clamped, not wrapped: 300 becomes 255 and -10 becomes 0.
            _r = Clamp(red); _g = Clamp(green); _b = Clamp(blue); _a = Clamp(alpha);
        }
        /// <summary>
        /// Scales 0..1 components by 255 and rounds to the nearest even on a tie: 0.5 gives 127.5,
        /// which rounds to 128.
        /// </summary>
        public Color(float red, float green, float blue, float alpha)
            : this((int)Math.Round(red * 255), (int)Math.Round(green * 255), (int)Math.Round(blue * 255), (int)Math.Round(alpha * 255)) { }
        private static byte Clamp(int v) { return (byte)(v < 0 ? 0 : v > 255 ? 255 : v); }
        public int Red { get { return _r; } }
        public int Green { get { return _g; } }
        public int Blue { get { return _b; } }
        /// <summary>
        /// Divides by 255, so a component of 255 gives 1.0 and 128 gives about 0.502.
        /// </summary>
        public float RedF { get { return _r / 255f; } }
        public float GreenF { get { return _g / 255f; } }
        public float BlueF { get { return _b / 255f; } }
        public float AlphaF { get { return _a / 255f; } }
        /// <summary>
        /// FromArgb takes alpha first, then red, green and blue.
        /// </summary>
        internal System.Drawing.Color ToNative() { return System.Drawing.Color.FromArgb(_a, _r, _g, _b); }
        internal static Color From(System.Drawing.Color c) { return new Color(c.R, c.G, c.B, c.A); }
    }

    /// <summary>Named colours.</summary>
    public static class Palette
    {
        /// <summary>
        /// Each getter builds a new Color, so two reads of the same name are separate objects.
        /// </summary>
        public static Color Black { get { return new Color(0, 0, 0); } }
        public static Color White { get { return new Color(255, 255, 255); } }
        public static Color Red { get { return new Color(255, 0, 0); } }
        public static Color Blue { get { return new Color(0, 0, 255); } }
        public static Color Gray { get { return new Color(128, 128, 128); } }
        public static Color Tan { get { return new Color(210, 180, 140); } }
        public static Color DarkOrange { get { return new Color(255, 140, 0); } }
        public static Color DarkGreen { get { return new Color(0, 100, 0); } }
        public static Color Orange { get { return new Color(255, 165, 0); } }
        public static Color Purple { get { return new Color(128, 0, 128); } }
    }
}
