// Part of the Aspose stand-in: a colour for text drawn on a page (red, green and blue from 0 to 1).
namespace Aspose.Pdf
{
    public sealed class Color
    {
        private Color(double red, double green, double blue)
        {
            R = Math.Clamp(red, 0, 1);
            G = Math.Clamp(green, 0, 1);
            B = Math.Clamp(blue, 0, 1);
        }

        public double R { get; }

        public double G { get; }

        public double B { get; }

        public static Color FromRgb(double r, double g, double b) => new(r, g, b);
    }
}
