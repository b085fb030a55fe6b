/*
 * Reads and writes TGA images through an ImageBuffer that holds 8-bit samples at four bytes per
 * pixel in R, G, B, A order. Inspect and Decode both begin with ReadHeader, which consumes the
 * 18-byte header, so the stream must be positioned at the file start. Decode then skips the ID
 * field and loads any colour map. Every stored pixel goes through DecodeRaw or DecodeRle into
 * WritePixel, which places it by the orientation bits and converts it with DecodeSample. Encode
 * reorders each row with PrepareForOutput, writes it raw or packed by EncodeRle, and ends with the
 * footer.
 */
using System.Buffers.Binary;

namespace BraroLio.Core.Imaging;

public static class TgaCodec
{
    private static readonly byte[] FooterSignature = "TRUEVISION-XFILE.\0"u8.ToArray();
    private const int HeaderSize = 18;

    /// <summary>
    /// Only the header is read. A fileSizeBytes of 0 or less falls back to the stream length when
    /// the stream can seek, and to 0 otherwise. Grayscale types report one channel whatever their
    /// alpha; other types report four channels with alpha and three without.
    /// </summary>
    public static ImageMetadata Inspect(Stream stream, long fileSizeBytes = 0)
    {
        TgaHeader header = ReadHeader(stream);
        var hasAlpha = header.PixelDepth == 32 || (header.PixelDepth == 16 && header.AlphaBits > 0);
        var channels = header.IsGrayscale ? 1 : hasAlpha ? 4 : 3;
        return new ImageMetadata(header.Width, header.Height, 8, channels, hasAlpha,
            ImageFileFormat.Tga, fileSizeBytes > 0 ? fileSizeBytes : (stream.CanSeek ? stream.Length : 0));
    }

    public static ImageBuffer Decode(Stream stream)
    {
        var header = ReadHeader(stream);
        ImageBuffer.ValidateDimensions(header.Width, header.Height, 8);
        // The ID field lies between the header and the colour map, so it must be consumed before
        // either the map or the pixels are read.
        if (header.IdLength > 0)
            Skip(stream, header.IdLength);

        byte[]? colorMap = null;
        if (header.ColorMapType == 1 && header.ColorMapLength > 0)
        {
            // Bits are rounded up to whole bytes: 15 or 16 bits give 2, 24 give 3 and 32 give 4.
            // For example, 256 entries at 24 bits read 768 bytes.
            var colorMapBytesPerEntry = (header.ColorMapDepth + 7) / 8;
            var length = checked(header.ColorMapLength * colorMapBytesPerEntry);
            colorMap = ReadExactly(stream, length);
        }
        else if (header.ColorMapType != 0)
        {
            // Only types 0 (no map) and 1 are accepted. Type 1 with zero entries reads nothing, so
            // a colour-mapped image type then fails in WritePixel.
            throw new InvalidDataException($"不支持的 TGA 调色板类型：{header.ColorMapType}。");
        }

        var image = ImageBuffer.Create8Bit(header.Width, header.Height, header.HasAlpha, null);
        var output = image.GetBytes8();
        // Integer division gives 1, 2, 3 or 4 bytes for 8, 16, 24 or 32 bits; 15 is forced to 2
        // because 15 / 8 would yield 1.
        var sourceBytesPerPixel = header.PixelDepth == 15 ? 2 : header.PixelDepth / 8;
        if (sourceBytesPerPixel is not (1 or 2 or 3 or 4))
            throw new InvalidDataException($"不支持的 TGA 色深：{header.PixelDepth} 位。");

        // checked makes a pixel count beyond int range throw OverflowException rather than wrap.
        var pixels = checked(header.Width * header.Height);
        if (header.IsRle)
            DecodeRle(stream, header, sourceBytesPerPixel, colorMap, output, pixels);
        else
            DecodeRaw(stream, header, sourceBytesPerPixel, colorMap, output, pixels);

        if (header.PixelDepth == 32 && !header.HasAlpha && ContainsTransparentAlpha(output))
            image.HasAlpha = true;

        return image;
    }

    /// <summary>
    /// Writes a true-color TGA (type 2, or 10 with RLE): 32-bit with 8 alpha bits when the image has
    /// alpha, else 24-bit; rows top to bottom; ends with the TGA 2.0 footer. 16-bit input is narrowed
    /// to 8 bits. RLE packets never cross a row.
    /// </summary>
    public static void Encode(ImageBuffer image, Stream stream, bool useRle)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(stream);
        // Width and height are unsigned 16-bit header fields.
        if (image.Width > ushort.MaxValue || image.Height > ushort.MaxValue)
            throw new NotSupportedException($"TGA 宽高不能超过 {ushort.MaxValue}（当前 {image.Width}×{image.Height}）。");

        var source = image.Is16Bit ? image.To8Bit() : image;
        var hasAlpha = source.HasAlpha;
        var bytesPerPixel = hasAlpha ? 4 : 3;

        Span<byte> header = stackalloc byte[HeaderSize];
        header.Clear();
        // Bytes 0 and 1 stay zero, meaning no ID field and no colour map; type 10 is the
        // run-length form of type 2.
        header[2] = (byte)(useRle ? 10 : 2);
        BinaryPrimitives.WriteUInt16LittleEndian(header.Slice(12, 2), (ushort)source.Width);
        BinaryPrimitives.WriteUInt16LittleEndian(header.Slice(14, 2), (ushort)source.Height);
        header[16] = (byte)(bytesPerPixel * 8);
        // The low bits give the alpha bit count, and 0x20 marks a top-left origin, which is why
        // rows are written from y = 0 without flipping. This byte is 0x28 with alpha and 0x20
        // without.
        header[17] = (byte)((hasAlpha ? 8 : 0) | 0x20);
        stream.Write(header);

        var decoded = source.GetReadOnlyBytes8();
        var row = new byte[source.Width * bytesPerPixel];
        // One list is reused for every row; it starts at the row size plus one byte per 128 row
        // bytes and grows if a row needs more.
        var packets = useRle ? new List<byte>(row.Length + row.Length / 128 + 1) : null;
        for (var y = 0; y < source.Height; y++)
        {
            PrepareForOutput(decoded, y, source.Width, hasAlpha, row);
            if (packets is null)
            {
                stream.Write(row);
                continue;
            }
            packets.Clear();
            EncodeRle(row, source.Width, bytesPerPixel, packets);
            stream.Write(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(packets));
        }

        // Footer: no extension area and no developer directory, then the signature.
        Span<byte> offsets = stackalloc byte[8];
        offsets.Clear();
        stream.Write(offsets);
        stream.Write(FooterSignature);
    }

    /// <summary>
    /// Source rows are R, G, B, A; TGA wants blue first. For example, source bytes 10, 20, 30, 255
    /// become 30, 20, 10, 255 with alpha, or 30, 20, 10 without it. output must hold width × 4 or
    /// width × 3 bytes.
    /// </summary>
    private static void PrepareForOutput(ReadOnlySpan<byte> decoded, int row, int width, bool hasAlpha, Span<byte> output)
    {
        var sourceOffset = row * width * 4;
        if (hasAlpha)
        {
            for (var i = 0; i < width; i++)
            {
                var sourceIndex = sourceOffset + i * 4;
                var destinationIndex = i * 4;
                output[destinationIndex] = decoded[sourceIndex + 2];
                output[destinationIndex + 1] = decoded[sourceIndex + 1];
                output[destinationIndex + 2] = decoded[sourceIndex];
                output[destinationIndex + 3] = decoded[sourceIndex + 3];
            }
        }
        else
        {
            for (var i = 0; i < width; i++)
            {
                var sourceIndex = sourceOffset + i * 4;
                var destinationIndex = i * 3;
                output[destinationIndex] = decoded[sourceIndex + 2];
                output[destinationIndex + 1] = decoded[sourceIndex + 1];
                output[destinationIndex + 2] = decoded[sourceIndex];
            }
        }
    }

    /// <summary>
    /// count is one row's width, which is what keeps packets within a row. A packet holds at most
    /// 128 pixels because the control byte stores count minus one in 7 bits, with bit 7 marking a
    /// run.
    /// </summary>
    private static void EncodeRle(ReadOnlySpan<byte> pixels, int count, int bytesPerPixel, List<byte> output)
    {
        var index = 0;
        while (index < count)
        {
            var run = 1;
            while (index + run < count && run < 128 && PixelsEqual(pixels, (index + run - 1) * bytesPerPixel, (index + run) * bytesPerPixel, bytesPerPixel))
                run++;

            // A run packet stores its pixel once; for example, five equal pixels give 0x84
            // followed by that pixel.
            if (run >= 2)
            {
                output.Add((byte)(0x80 | (run - 1)));
                var source = index * bytesPerPixel;
                for (var i = 0; i < bytesPerPixel; i++)
                    output.Add(pixels[source + i]);
                index += run;
                continue;
            }

            // 收集原始包时遇到重复像素必须停止；否则会破坏 TGA 游程编码的流边界。
            var raw = 1;
            // For pixels A, B, C, C, the raw packet takes A and B (control 0x01) and stops because
            // C equals its successor; the next pass then emits C as run 0x81.
            while (index + raw < count && raw < 128)
            {
                if (index + raw + 1 < count && PixelsEqual(pixels, (index + raw) * bytesPerPixel, (index + raw + 1) * bytesPerPixel, bytesPerPixel))
                    break;
                raw++;
            }
            output.Add((byte)(raw - 1));
            var source2 = index * bytesPerPixel;
            var byteCount = raw * bytesPerPixel;
            for (var i = 0; i < byteCount; i++)
                output.Add(pixels[source2 + i]);
            index += raw;
        }
    }

    private static bool PixelsEqual(ReadOnlySpan<byte> pixels, int left, int right, int bytesPerPixel)
    {
        for (var i = 0; i < bytesPerPixel; i++)
        {
            if (pixels[left + i] != pixels[right + i])
                return false;
        }
        return true;
    }

    /// <summary>
    /// The whole pixel block is read in one call, then each pixel is passed to WritePixel by its
    /// file-order index, and WritePixel does any flipping.
    /// </summary>
    private static void DecodeRaw(Stream stream, TgaHeader header, int bytesPerPixel, byte[]? colorMap, Span<byte> output, int pixels)
    {
        var source = ReadExactly(stream, checked(pixels * bytesPerPixel));
        for (var i = 0; i < pixels; i++)
            WritePixel(source.AsSpan(i * bytesPerPixel, bytesPerPixel), i, header, colorMap, output);
    }

    private static void DecodeRle(Stream stream, TgaHeader header, int bytesPerPixel, byte[]? colorMap, Span<byte> output, int pixels)
    {
        Span<byte> pixel = stackalloc byte[4];
        var outputIndex = 0;
        while (outputIndex < pixels)
        {
            var controlByte = stream.ReadByte();
            if (controlByte < 0)
                throw new InvalidDataException("TGA RLE 数据流意外提前结束。");

            // The low 7 bits hold count minus one, so 0x83 means four repeats and 0x05 means six
            // raw pixels. Only the image total is checked, and it is checked before any write, so
            // packets may span rows.
            var count = (controlByte & 0x7F) + 1;
            if (outputIndex + count > pixels)
                throw new InvalidDataException("TGA RLE 数据包超出图片像素总数。");

            if ((controlByte & 0x80) != 0)
            {
                // RLE 重复包先读取一次，再写入 count 个解码像素。
                ReadExactly(stream, pixel[..bytesPerPixel]);
                for (var i = 0; i < count; i++)
                    WritePixel(pixel[..bytesPerPixel], outputIndex++, header, colorMap, output);
            }
            else
            {
                for (var i = 0; i < count; i++)
                {
                    // RLE 原始包包含 count 个独立像素，不能复用同一个读缓冲长度。
                    ReadExactly(stream, pixel[..bytesPerPixel]);
                    WritePixel(pixel[..bytesPerPixel], outputIndex++, header, colorMap, output);
                }
            }
        }
    }

    private static void WritePixel(ReadOnlySpan<byte> source, int pixelIndex, TgaHeader header, byte[]? colorMap, Span<byte> output)
    {
        // pixelIndex follows file order. Without the top-to-bottom bit, rows start at the bottom,
        // so y is mirrored: with width 4 and height 3, index 5 gives x 1, y 1 and outputY 3 − 1 −
        // 1 = 1, while index 0 lands in output row 2. RightToLeft mirrors x the same way.
        var x = pixelIndex % header.Width;
        var y = pixelIndex / header.Width;
        var outputX = header.RightToLeft ? header.Width - 1 - x : x;
        var outputY = header.TopToBottom ? y : header.Height - 1 - y;
        var outputOffset = (outputY * header.Width + outputX) * 4;

        if (header.IsColorMapped)
        {
            if (colorMap is null)
                throw new InvalidDataException("TGA 调色板图像缺少调色板数据。");
            // color map origin 是调色板条目索引起点（第一个条目的索引）；像素值需减去 origin 再偏移。
            // 比如 colorMapOrigin=8 时像素=10 实际取调色板[10-8]=[2]。
            var paletteIndex = (source.Length == 2 ? BinaryPrimitives.ReadUInt16LittleEndian(source) : source[0]) - header.ColorMapOrigin;
            var bytesPerEntry = (header.ColorMapDepth + 7) / 8;
            var colorMapOffset = paletteIndex * bytesPerEntry;
            // A value below the origin gives a negative index, and an index past the loaded
            // entries would overrun the map; both cases throw.
            if (paletteIndex < 0 || colorMapOffset + bytesPerEntry > colorMap.Length)
                throw new InvalidDataException("TGA 调色板索引越界。");
            // Palette entries are decoded as colour at their own ColorMapDepth, so a 32-bit
            // palette supplies alpha.
            DecodeSample(colorMap.AsSpan(colorMapOffset, bytesPerEntry), header.ColorMapDepth, false, out var pr, out var pg, out var pb, out var pa);
            output[outputOffset] = pr;
            output[outputOffset + 1] = pg;
            output[outputOffset + 2] = pb;
            output[outputOffset + 3] = pa;
            return;
        }

        DecodeSample(source, header.PixelDepth, header.IsGrayscale, out var r, out var g, out var b, out var a);
        output[outputOffset] = r;
        output[outputOffset + 1] = g;
        output[outputOffset + 2] = b;
        output[outputOffset + 3] = a;
    }

    private static void DecodeSample(ReadOnlySpan<byte> source, int bitDepth, bool grayscale, out byte r, out byte g, out byte b, out byte a)
    {
        if (grayscale && bitDepth == 8)
        {
            r = g = b = source[0];
            a = 255;
            return;
        }
        if (grayscale && bitDepth == 16)
        {
            // 16-bit greyscale stores the grey value first, then alpha.
            r = g = b = source[0];
            a = source[1];
            return;
        }
        switch (bitDepth)
        {
            // An 8-bit sample outside a grayscale type, such as an 8-bit palette entry, is read as
            // grey.
            case 8:
                r = g = b = source[0];
                a = 255;
                break;
            case 15 or 16:
            {
                // TGA 16/15 位颜色是小端存储；不能逐字节读取，否则会造成高低通道颠倒。
                var value = BinaryPrimitives.ReadUInt16LittleEndian(source);
                // From high to low, the bits are one alpha bit, then 5 bits each of red, green and
                // blue.
                var blue5 = value & 0x1F;
                var green5 = (value >> 5) & 0x1F;
                var red5 = (value >> 10) & 0x1F;
                // Copying the top bits into the low bits spreads 0–31 over 0–255: 31 becomes 248 |
                // 7 = 255, and 16 becomes 128 | 4 = 132.
                r = (byte)((red5 << 3) | (red5 >> 2));
                g = (byte)((green5 << 3) | (green5 >> 2));
                b = (byte)((blue5 << 3) | (blue5 >> 2));
                // Only 16-bit samples use the top bit as alpha, with a cleared bit meaning fully
                // transparent; 15-bit samples are always opaque.
                a = bitDepth == 16 && (value & 0x8000) == 0 ? (byte)0 : (byte)255;
                break;
            }
            case 24:
                b = source[0];
                g = source[1];
                r = source[2];
                a = 255;
                break;
            case 32:
                b = source[0];
                g = source[1];
                r = source[2];
                a = source[3];
                break;
            default:
                throw new InvalidDataException($"不支持的 TGA 采样位深：{bitDepth}。");
        }
    }

    /// <summary>
    /// Checks every fourth byte from offset 3, which is each pixel's alpha, and stops at the first
    /// value below 255. An empty span gives false.
    /// </summary>
    private static bool ContainsTransparentAlpha(ReadOnlySpan<byte> rgba)
    {
        for (var i = 3; i < rgba.Length; i += 4)
        {
            if (rgba[i] < 255)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Bytes 8 to 11 (the image origin) are not read. Descriptor bits 0–3 give the alpha bit count,
    /// bit 4 right-to-left order and bit 5 top-to-bottom order.
    /// </summary>
    private static TgaHeader ReadHeader(Stream stream)
    {
        Span<byte> header = stackalloc byte[HeaderSize];
        ReadExactly(stream, header);
        var idLength = header[0];
        var colorMapType = header[1];
        var imageType = header[2];
        var colorMapOrigin = BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(3, 2));
        var colorMapLength = BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(5, 2));
        var colorMapDepth = header[7];
        var width = BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(12, 2));
        var height = BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(14, 2));
        var pixelDepth = header[16];
        var descriptor = header[17];
        if (width == 0 || height == 0)
            throw new InvalidDataException("TGA 图片宽高为 0。");
        // The accepted types are colour-mapped (1), true-colour (2) and grayscale (3), plus their
        // run-length forms, each 8 higher.
        if (imageType is not (1 or 2 or 3 or 9 or 10 or 11))
            throw new InvalidDataException($"不支持的 TGA 图像类型：{imageType}。");
        return new TgaHeader(
            idLength, colorMapType, imageType, colorMapOrigin, colorMapLength, colorMapDepth,
            width, height, pixelDepth, descriptor & 0x0F, (descriptor & 0x10) != 0, (descriptor & 0x20) != 0);
    }

    private static byte[] ReadExactly(Stream stream, int length)
    {
        var bytes = new byte[length];
        ReadExactly(stream, bytes);
        return bytes;
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than requested, so it loops; a return of 0 means end of
    /// stream and is reported as corrupt data.
    /// </summary>
    private static void ReadExactly(Stream stream, Span<byte> buffer)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var read = stream.Read(buffer[offset..]);
            if (read <= 0)
                throw new InvalidDataException("TGA 文件数据不完整或已损坏。");
            offset += read;
        }
    }

    /// <summary>
    /// Seekable streams move forward directly. Other streams are read through a scratch buffer of
    /// at most 256 bytes, so 300 bytes are read as 256 and then 44.
    /// </summary>
    private static void Skip(Stream stream, int length)
    {
        if (stream.CanSeek)
        {
            stream.Seek(length, SeekOrigin.Current);
            return;
        }
        var buffer = new byte[Math.Min(length, 256)];
        var remaining = length;
        while (remaining > 0)
        {
            var read = Math.Min(remaining, buffer.Length);
            ReadExactly(stream, buffer.AsSpan(0, read));
            remaining -= read;
        }
    }

    private readonly record struct TgaHeader(
        int IdLength, int ColorMapType, int ImageType, int ColorMapOrigin, int ColorMapLength, int ColorMapDepth,
        int Width, int Height, int PixelDepth, int AlphaBits, bool RightToLeft, bool TopToBottom)
    {
        public bool IsRle => ImageType is 9 or 10 or 11;
        public bool IsColorMapped => ImageType is 1 or 9;
        public bool IsGrayscale => ImageType is 3 or 11;
        /// <summary>
        /// This uses the same rule as Inspect: alpha for 32-bit pixels, or for 16-bit pixels whose
        /// descriptor declares alpha bits.
        /// </summary>
        public bool HasAlpha => PixelDepth == 32 || (PixelDepth == 16 && AlphaBits > 0);
    }
}
