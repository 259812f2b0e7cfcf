// Stand-in for the few WPF colour types that the trace code uses (PresentationCore has no runtime
// under Mono): System.Windows.Media Color, Brush, SolidColorBrush, Colors and
// System.Windows.SystemColors.ControlTextBrush.
namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }
    }

    public abstract class Brush
    {
    }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }
    }

    public static class Colors
    {
        public static Color DodgerBlue { get { return Color.FromArgb(0xFF, 0x1E, 0x90, 0xFF); } }
        public static Color OrangeRed { get { return Color.FromArgb(0xFF, 0xFF, 0x45, 0x00); } }
        public static Color ForestGreen { get { return Color.FromArgb(0xFF, 0x22, 0x8B, 0x22); } }
        public static Color MediumPurple { get { return Color.FromArgb(0xFF, 0x93, 0x70, 0xDB); } }
        public static Color DeepPink { get { return Color.FromArgb(0xFF, 0xFF, 0x14, 0x93); } }
        public static Color Teal { get { return Color.FromArgb(0xFF, 0x00, 0x80, 0x80); } }
        public static Color Goldenrod { get { return Color.FromArgb(0xFF, 0xDA, 0xA5, 0x20); } }
        public static Color SaddleBrown { get { return Color.FromArgb(0xFF, 0x8B, 0x45, 0x13); } }
    }
}

namespace System.Windows
{
    public static class SystemColors
    {
        /// <summary>
        /// The system's control text colour, as System.Drawing reports it.
        /// </summary>
        public static Media.SolidColorBrush ControlTextBrush
        {
            // WPF returns a frozen brush here; this stub builds a new, unfrozen one on every get.
            get
            {
                Drawing.Color c = Drawing.SystemColors.ControlText;
                return new Media.SolidColorBrush(Media.Color.FromArgb(c.A, c.R, c.G, c.B));
            }
        }
    }
}
