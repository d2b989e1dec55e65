// Stand-in for the SourceAFIS NuGet package, which no registry here serves; no minutiae matcher. A template
// is the ridge orientation field on a grid of 16-pixel cells at 500 dpi, and a score how far two agree.
using StbImageSharp;

namespace SourceAFIS;

public class FingerprintImageOptions
{
    public double Dpi { get; set; } = 500;
}

public class FingerprintImage
{
    internal readonly ImageResult Pixels;
    internal readonly double Dpi;

    public FingerprintImage(byte[] image, FingerprintImageOptions options)
    {
        Pixels = ImageResult.FromMemory(image, ColorComponents.Grey);
        Dpi = options.Dpi;
    }
}

public class FingerprintTemplate
{
    // rows, columns, then for each cell cos 2θ and sin 2θ of its ridges, times their coherence, as sbytes
    internal readonly byte[] Field;

    public FingerprintTemplate(FingerprintImage image)
    {
        var p = image.Pixels;
        int cell = Math.Max(2, (int)Math.Round(16 * image.Dpi / 500));
        int rows = Math.Min(255, p.Height / cell), cols = Math.Min(255, p.Width / cell);
        Field = new byte[2 + 2 * rows * cols];
        Field[0] = (byte)rows;
        Field[1] = (byte)cols;
        for (int i = 0; i < rows * cols; i++)
        {
            double xx = 0, yy = 0, xy = 0;
            for (int y = i / cols * cell; y < (i / cols + 1) * cell; y++)
                for (int x = i % cols * cell; x < (i % cols + 1) * cell; x++)
                {
                    double gx = At(p, x + 1, y) - At(p, x - 1, y), gy = At(p, x, y + 1) - At(p, x, y - 1);
                    xx += gx * gx;
                    yy += gy * gy;
                    xy += gx * gy;
                }
            Field[2 + 2 * i] = (byte)(sbyte)Math.Round(127 * (xx - yy) / (xx + yy + 1e-9));
            Field[3 + 2 * i] = (byte)(sbyte)Math.Round(127 * 2 * xy / (xx + yy + 1e-9));
        }
    }

    public FingerprintTemplate(byte[] serialized)
    {
        // Only the length is checked here, so any bytes of the right size load; SourceAFIS instead
        // parses its own serialized format and throws on malformed data.
        if (serialized.Length < 4 || serialized.Length != 2 + 2 * serialized[0] * serialized[1])
            throw new ArgumentException("Not a fingerprint template.");
        Field = serialized;
    }

    public byte[] ToByteArray() => (byte[])Field.Clone();

    static int At(ImageResult p, int x, int y) => p.Data[Math.Clamp(y, 0, p.Height - 1) * p.Width + Math.Clamp(x, 0, p.Width - 1)];
}

public class FingerprintMatcher
{
    readonly byte[] probe;

    public FingerprintMatcher(FingerprintTemplate probe) => this.probe = probe.Field;

    // Cosine of the two orientation fields over the cells they share, from 0 up to 100.
    public double Match(FingerprintTemplate candidate)
    {
        var other = candidate.Field;
        double dot = 0, pp = 0, cc = 0;
        for (int r = 0; r < Math.Min(probe[0], other[0]); r++)
            for (int k = 0; k < 2 * Math.Min(probe[1], other[1]); k++)
            {
                double a = (sbyte)probe[2 + 2 * r * probe[1] + k], b = (sbyte)other[2 + 2 * r * other[1] + k];
                dot += a * b;
                pp += a * a;
                cc += b * b;
            }
        return Math.Max(0, 100 * dot / Math.Sqrt(pp * cc + 1e-9));
    }
}
