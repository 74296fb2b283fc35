using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace FuneralCRM.Application.CoreApi;

/// <summary>
/// Turns the strokes drawn on the signature pad into the PNG the order keeps: black lines with
/// round ends on a transparent background, so the signature lies over the printed document.
/// </summary>
public static class CoreSignatureRaster
{
    /// <summary>Any stroke with a point is ink; a single tap leaves a dot.</summary>
    public static bool HasInk(IEnumerable<IReadOnlyCollection<(double X, double Y)>> strokes) => strokes.Any(stroke => stroke.Count > 0);

    /// <summary>Draws the strokes, in image pixels, with the given line width.</summary>
    public static byte[] Encode(IReadOnlyList<IReadOnlyList<(double X, double Y)>> strokes, int width, int height, double lineWidth)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        var alpha = new byte[width * height];
        var radius = lineWidth / 2;
        foreach (var stroke in strokes)
        {
            for (var i = 0; i < stroke.Count; i++)
                Segment(alpha, width, height, stroke[i], stroke[Math.Max(0, i - 1)], radius);
        }
        return Png(alpha, width, height);
    }

    private static void Segment(byte[] alpha, int width, int height, (double X, double Y) a, (double X, double Y) b, double radius)
    {
        var left = Math.Max(0, (int)Math.Floor(Math.Min(a.X, b.X) - radius - 1));
        var right = Math.Min(width - 1, (int)Math.Ceiling(Math.Max(a.X, b.X) + radius + 1));
        var top = Math.Max(0, (int)Math.Floor(Math.Min(a.Y, b.Y) - radius - 1));
        var bottom = Math.Min(height - 1, (int)Math.Ceiling(Math.Max(a.Y, b.Y) + radius + 1));
        double dx = b.X - a.X, dy = b.Y - a.Y, length = dx * dx + dy * dy;
        for (var y = top; y <= bottom; y++)
        {
            for (var x = left; x <= right; x++)
            {
                double px = x + 0.5, py = y + 0.5;
                // Distance from the pixel centre to the segment; the edge gets half a pixel of smoothing.
                var t = length == 0 ? 0 : Math.Clamp(((px - a.X) * dx + (py - a.Y) * dy) / length, 0, 1);
                double ex = px - (a.X + t * dx), ey = py - (a.Y + t * dy);
                var coverage = Math.Clamp(radius + 0.5 - Math.Sqrt(ex * ex + ey * ey), 0, 1);
                var value = (byte)Math.Round(coverage * 255);
                if (value > alpha[y * width + x]) alpha[y * width + x] = value;
            }
        }
    }

    private static byte[] Png(byte[] alpha, int width, int height)
    {
        using var pixels = new MemoryStream();
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
        {
            var row = new byte[1 + width * 4];
            for (var y = 0; y < height; y++)
            {
                // Filter type 0, then black RGBA pixels whose alpha is the ink.
                Array.Clear(row);
                for (var x = 0; x < width; x++) row[1 + x * 4 + 3] = alpha[y * width + x];
                zlib.Write(row);
            }
        }

        using var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; // bits per channel
        header[9] = 6; // RGBA
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", pixels.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        Span<byte> number = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        png.Write(number);
        var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        png.Write(typed);
        BinaryPrimitives.WriteUInt32BigEndian(number, Crc(typed));
        png.Write(number);
    }

    private static uint Crc(byte[] bytes)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var value in bytes)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
