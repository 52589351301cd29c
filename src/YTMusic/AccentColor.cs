/*
 * Turns cover-art bytes into one accent colour, returned as a lowercase "#rrggbb" string, or null
 * when the art holds too little vivid colour. Pixels of a 40×40 copy vote into 36 hue bins of 10°
 * each. The strongest group of neighbouring bins is averaged, and its saturation and lightness are
 * clamped into a band before FromHsl rebuilds RGB.
 */
using System.Drawing;

namespace YTMusic;

static class AccentColor
{
    public static string? From(byte[] image)
    {
        using var ms = new MemoryStream(image);
        using var src = new Bitmap(ms);
        using var small = new Bitmap(src, 40, 40);
        var weight = new double[36];
        var accR = new double[36];
        var accG = new double[36];
        var accB = new double[36];
        double total = 0;
        for (int y = 0; y < small.Height; y++)
        for (int x = 0; x < small.Width; x++)
        {
            var p = small.GetPixel(x, y);
            double max = Math.Max(p.R, Math.Max(p.G, p.B)) / 255.0;
            double min = Math.Min(p.R, Math.Min(p.G, p.B)) / 255.0;
            double sat = max == 0 ? 0 : (max - min) / max;
            if (max < 0.25 || sat < 0.3) continue;
            // Weight favours vivid pixels. (200,50,50) has max 0.78 and sat 0.75, so w ≈ 0.44,
            // while a pixel that only just passes the filter weighs under 0.03.
            double w = sat * sat * max;
            int bin = (int)(p.GetHue() / 10f) % 36;
            weight[bin] += w; accR[bin] += p.R * w; accG[bin] += p.G * w; accB[bin] += p.B * w; total += w;
        }
        // Each weight is at most 1, so a total under 4 means the art is nearly all dark or grey.
        if (total < 4) return null;
        int best = 0;
        double bestScore = -1;
        for (int i = 0; i < 36; i++)
        {
            // Neighbours wrap around, so bin 0 is scored with bins 35 and 1.
            double score = weight[(i + 35) % 36] * 0.5 + weight[i] + weight[(i + 1) % 36] * 0.5;
            if (score > bestScore) { bestScore = score; best = i; }
        }
        double r = 0, g = 0, b = 0, wsum = 0;
        foreach (int i in new[] { (best + 35) % 36, best, (best + 1) % 36 })
        { r += accR[i]; g += accG[i]; b += accB[i]; wsum += weight[i]; }
        var c = Color.FromArgb((int)(r / wsum), (int)(g / wsum), (int)(b / wsum));
        double h = c.GetHue();
        double s = Math.Clamp(c.GetSaturation(), 0.55, 0.9);
        double l = Math.Clamp(c.GetBrightness(), 0.58, 0.7);
        // For example, h 0, s 0.8 and l 0.6 give a 0.64, x 0 and m 0.28, which is #eb4747.
        var final = FromHsl(h, s, l);
        return $"#{final.R:x2}{final.G:x2}{final.B:x2}";
    }

    static Color FromHsl(double h, double s, double l)
    {
        double a = (1 - Math.Abs(2 * l - 1)) * s;
        double x = a * (1 - Math.Abs((h / 60) % 2 - 1));
        double m = l - a / 2;
        var (r, g, b) = h < 60 ? (a, x, 0.0) : h < 120 ? (x, a, 0.0) : h < 180 ? (0.0, a, x) : h < 240 ? (0.0, x, a) : h < 300 ? (x, 0.0, a) : (a, 0.0, x);
        return Color.FromArgb((int)Math.Round((r + m) * 255), (int)Math.Round((g + m) * 255), (int)Math.Round((b + m) * 255));
    }
}
