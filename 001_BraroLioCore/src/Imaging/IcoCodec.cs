using System.Buffers.Binary;

namespace BraroLio.Core.Imaging;

/// <summary>
/// Writes a multi-size Windows .ico. Each frame is stored as a 32-bit BGRA DIB (rows bottom-up)
/// followed by its 1-bit AND mask, which every Windows version reads, 256 px frames included.
/// </summary>
public static class IcoCodec
{
    private const int DirectoryHeaderSize = 6;
    private const int DirectoryEntrySize = 16;
    private const int BitmapInfoHeaderSize = 40;

    public static void Encode(IReadOnlyList<ImageBuffer> frames, Stream stream)
    {
        ArgumentNullException.ThrowIfNull(frames);
        ArgumentNullException.ThrowIfNull(stream);
        if (frames.Count == 0 || frames.Count > ushort.MaxValue)
            throw new ArgumentException("ICO 至少需要一个尺寸。", nameof(frames));

        var images = new List<byte[]>(frames.Count);
        foreach (var frame in frames)
        {
            if (frame.Width is < 1 or > 256 || frame.Height is < 1 or > 256)
                throw new ArgumentException($"ICO 单帧尺寸必须在 1 ~ 256 之间（当前 {frame.Width}×{frame.Height}）。", nameof(frames));
            images.Add(EncodeDib(frame.Is16Bit ? frame.To8Bit() : frame));
        }

        Span<byte> header = stackalloc byte[DirectoryHeaderSize];
        BinaryPrimitives.WriteUInt16LittleEndian(header, 0);
        BinaryPrimitives.WriteUInt16LittleEndian(header[2..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(header[4..], (ushort)frames.Count);
        stream.Write(header);

        int offset = DirectoryHeaderSize + DirectoryEntrySize * frames.Count;
        Span<byte> entry = stackalloc byte[DirectoryEntrySize];
        for (int i = 0; i < frames.Count; i++)
        {
            entry.Clear();
            // A stored 0 means 256.
            entry[0] = (byte)(frames[i].Width & 0xFF);
            entry[1] = (byte)(frames[i].Height & 0xFF);
            BinaryPrimitives.WriteUInt16LittleEndian(entry[4..], 1);
            BinaryPrimitives.WriteUInt16LittleEndian(entry[6..], 32);
            BinaryPrimitives.WriteInt32LittleEndian(entry[8..], images[i].Length);
            BinaryPrimitives.WriteInt32LittleEndian(entry[12..], offset);
            stream.Write(entry);
            offset += images[i].Length;
        }

        foreach (var image in images)
            stream.Write(image);
    }

    private static byte[] EncodeDib(ImageBuffer frame)
    {
        int w = frame.Width;
        int h = frame.Height;
        int xorStride = w * 4;
        int andStride = (w + 31) / 32 * 4;
        var data = new byte[BitmapInfoHeaderSize + xorStride * h + andStride * h];
        var span = data.AsSpan();
        BinaryPrimitives.WriteInt32LittleEndian(span, BitmapInfoHeaderSize);
        BinaryPrimitives.WriteInt32LittleEndian(span[4..], w);
        // The height covers the colour rows and the mask rows together.
        BinaryPrimitives.WriteInt32LittleEndian(span[8..], h * 2);
        BinaryPrimitives.WriteUInt16LittleEndian(span[12..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(span[14..], 32);
        BinaryPrimitives.WriteInt32LittleEndian(span[20..], (xorStride + andStride) * h);

        var rgba = frame.GetReadOnlyBytes8();
        int xorStart = BitmapInfoHeaderSize;
        int andStart = xorStart + xorStride * h;
        for (int y = 0; y < h; y++)
        {
            // DIB rows run bottom-up.
            int row = h - 1 - y;
            for (int x = 0; x < w; x++)
            {
                int s = (y * w + x) * 4;
                int d = xorStart + row * xorStride + x * 4;
                byte a = frame.HasAlpha ? rgba[s + 3] : (byte)255;
                data[d] = rgba[s + 2];
                data[d + 1] = rgba[s + 1];
                data[d + 2] = rgba[s];
                data[d + 3] = a;
                // Mask bit 1 marks a fully transparent pixel.
                if (a == 0)
                    data[andStart + row * andStride + x / 8] |= (byte)(0x80 >> (x % 8));
            }
        }
        return data;
    }
}
