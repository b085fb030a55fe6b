namespace BraroLio.Core.Imaging;

/// <summary>
/// 归一化像素缓冲：每像素 4 个交错通道（R、G、B、A），8 位存 byte[]，16 位存 ushort[]。
/// 没有 Alpha 的图也保留第 4 通道，读取时按不透明处理。
/// </summary>
public sealed class ImageBuffer
{
    private readonly byte[]? _bytes8;
    private readonly ushort[]? _shorts16;

    private ImageBuffer(int width, int height, bool hasAlpha, byte[]? bytes8, ushort[]? shorts16)
    {
        Width = width;
        Height = height;
        HasAlpha = hasAlpha;
        _bytes8 = bytes8;
        _shorts16 = shorts16;
    }

    public int Width { get; }
    public int Height { get; }
    public bool HasAlpha { get; set; }
    public bool Is16Bit => _shorts16 is not null;
    public int BitsPerChannel => Is16Bit ? 16 : 8;
    public int PixelCount => Width * Height;

    /// <summary>8 位数据本体；16 位图为 null。</summary>
    public byte[]? RawBytes8 => _bytes8;

    /// <summary>16 位数据本体；8 位图为 null。</summary>
    public ushort[]? RawShorts16 => _shorts16;

    /// <summary>pixels 不为 null 时直接作为数据本体（长度须为 宽×高×4），否则新建全 0 缓冲。</summary>
    public static ImageBuffer Create8Bit(int width, int height, bool hasAlpha, byte[]? pixels = null)
    {
        ValidateDimensions(width, height, 8);
        int length = checked(width * height * 4);
        if (pixels is not null && pixels.Length != length)
            throw new ArgumentException($"像素数据长度应为 {length}。", nameof(pixels));
        return new ImageBuffer(width, height, hasAlpha, pixels ?? new byte[length], null);
    }

    /// <summary>windowsBitmapMetadata 不为 null 时直接作为数据本体（长度须为 宽×高×4），否则新建全 0 缓冲。</summary>
    public static ImageBuffer Create16Bit(int width, int height, bool hasAlpha, ushort[]? windowsBitmapMetadata = null)
    {
        ValidateDimensions(width, height, 16);
        int length = checked(width * height * 4);
        if (windowsBitmapMetadata is not null && windowsBitmapMetadata.Length != length)
            throw new ArgumentException($"像素数据长度应为 {length}。", nameof(windowsBitmapMetadata));
        return new ImageBuffer(width, height, hasAlpha, null, windowsBitmapMetadata ?? new ushort[length]);
    }

    /// <summary>宽高须大于 0，且 宽×高×4 个通道值能放进一个数组。</summary>
    public static void ValidateDimensions(int width, int height, int bitsPerChannel)
    {
        if (width <= 0 || height <= 0)
            throw new ArgumentOutOfRangeException(nameof(width), $"图片宽高必须大于 0（当前 {width}×{height}）。");
        if (bitsPerChannel is not (8 or 16))
            throw new ArgumentOutOfRangeException(nameof(bitsPerChannel), $"不支持的位深：{bitsPerChannel}。");
        if ((long)width * height * 4 > Array.MaxLength)
            throw new InvalidDataException($"图片尺寸过大（{width}×{height}），无法在内存中处理。");
    }

    public Span<byte> GetBytes8() => _bytes8 ?? throw new InvalidOperationException("当前图像不是 8 位缓冲。");

    public ReadOnlySpan<byte> GetReadOnlyBytes8() => GetBytes8();

    public Span<ushort> GetShorts16() => _shorts16 ?? throw new InvalidOperationException("当前图像不是 16 位缓冲。");

    public ReadOnlySpan<ushort> GetReadOnlyShorts16() => GetShorts16();

    public ImageBuffer Clone() => new(Width, Height, HasAlpha, (byte[]?)_bytes8?.Clone(), (ushort[]?)_shorts16?.Clone());

    /// <summary>16 位按四舍五入缩到 8 位；8 位图返回一份拷贝。</summary>
    public ImageBuffer To8Bit()
    {
        if (_shorts16 is null) return Clone();
        var bytes = new byte[_shorts16.Length];
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = (byte)((_shorts16[i] * 255 + 32767) / 65535);
        return new ImageBuffer(Width, Height, HasAlpha, bytes, null);
    }

    /// <summary>把一个通道取反（v → 最大值 − v），例如 channel 1 翻转法线贴图的绿通道。</summary>
    public void FlipChannel(int channel)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(channel);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(channel, 3);
        if (_shorts16 is not null)
        {
            for (int i = channel; i < _shorts16.Length; i += 4) _shorts16[i] = (ushort)(65535 - _shorts16[i]);
            return;
        }
        for (int i = channel; i < _bytes8!.Length; i += 4) _bytes8[i] = (byte)(255 - _bytes8[i]);
    }

    /// <summary>把一个通道按像素顺序写成 0..1 的浮点值；没有 Alpha 的图读 Alpha 通道时全为 1。</summary>
    public void ExtractChannelNormalized(int channel, Span<float> destination)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(channel);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(channel, 3);
        int count = PixelCount;
        if (destination.Length < count)
            throw new ArgumentException($"目标数组长度不足，需要 {count}。", nameof(destination));
        if (channel == 3 && !HasAlpha)
        {
            destination[..count].Fill(1f);
            return;
        }
        if (_shorts16 is not null)
        {
            for (int i = 0; i < count; i++) destination[i] = _shorts16[i * 4 + channel] / 65535f;
            return;
        }
        for (int i = 0; i < count; i++) destination[i] = _bytes8![i * 4 + channel] / 255f;
    }

    /// <summary>把 0..1 的浮点值按像素顺序写回一个通道（先夹到 0..1 再四舍五入）。</summary>
    public void ApplyChannelNormalized(int channel, ReadOnlySpan<float> values)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(channel);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(channel, 3);
        int count = PixelCount;
        if (values.Length < count)
            throw new ArgumentException($"数据长度不足，需要 {count}。", nameof(values));
        if (_shorts16 is not null)
        {
            for (int i = 0; i < count; i++) _shorts16[i * 4 + channel] = ToUShort(values[i]);
            return;
        }
        for (int i = 0; i < count; i++) _bytes8![i * 4 + channel] = ToByte(values[i]);
    }

    public (float R, float G, float B, float A) GetPixelNormalized(int x, int y)
    {
        int offset = PixelOffset(x, y);
        if (_shorts16 is not null)
        {
            return (_shorts16[offset] / 65535f, _shorts16[offset + 1] / 65535f, _shorts16[offset + 2] / 65535f,
                HasAlpha ? _shorts16[offset + 3] / 65535f : 1f);
        }
        return (_bytes8![offset] / 255f, _bytes8[offset + 1] / 255f, _bytes8[offset + 2] / 255f,
            HasAlpha ? _bytes8[offset + 3] / 255f : 1f);
    }

    /// <summary>各分量先夹到 0..1 再四舍五入写入。</summary>
    public void SetPixelNormalized(int x, int y, float r, float g, float b, float a)
    {
        int offset = PixelOffset(x, y);
        if (_shorts16 is not null)
        {
            _shorts16[offset] = ToUShort(r);
            _shorts16[offset + 1] = ToUShort(g);
            _shorts16[offset + 2] = ToUShort(b);
            _shorts16[offset + 3] = ToUShort(a);
            return;
        }
        _bytes8![offset] = ToByte(r);
        _bytes8[offset + 1] = ToByte(g);
        _bytes8[offset + 2] = ToByte(b);
        _bytes8[offset + 3] = ToByte(a);
    }

    /// <summary>有 Alpha 且至少一个像素不是完全不透明。</summary>
    public bool HasMeaningfulAlpha()
    {
        if (!HasAlpha) return false;
        if (_shorts16 is not null)
        {
            for (int i = 3; i < _shorts16.Length; i += 4)
                if (_shorts16[i] < 65535) return true;
            return false;
        }
        for (int i = 3; i < _bytes8!.Length; i += 4)
            if (_bytes8[i] < 255) return true;
        return false;
    }

    /// <summary>四个角的像素中任一个不是完全不透明（透明底的主视觉图）。</summary>
    public bool HasTransparencyInCorners()
    {
        if (!HasAlpha) return false;
        foreach (var (x, y) in new[] { (0, 0), (Width - 1, 0), (0, Height - 1), (Width - 1, Height - 1) })
        {
            if (GetPixelNormalized(x, y).A < 1f) return true;
        }
        return false;
    }

    /// <summary>Alpha 不低于一半的像素的平均颜色；没有这样的像素时为黑色。</summary>
    public RgbColor GetAverageColorIgnoringTransparency()
    {
        double sumR = 0, sumG = 0, sumB = 0;
        long count = 0;
        for (int y = 0; y < Height; y++)
        {
            for (int x = 0; x < Width; x++)
            {
                var (r, g, b, a) = GetPixelNormalized(x, y);
                if (a < 0.5f) continue;
                sumR += r;
                sumG += g;
                sumB += b;
                count++;
            }
        }
        if (count == 0) return new RgbColor(0, 0, 0);
        return new RgbColor(ToByte((float)(sumR / count)), ToByte((float)(sumG / count)), ToByte((float)(sumB / count)));
    }

    private int PixelOffset(int x, int y)
    {
        if ((uint)x >= (uint)Width) throw new ArgumentOutOfRangeException(nameof(x));
        if ((uint)y >= (uint)Height) throw new ArgumentOutOfRangeException(nameof(y));
        return (y * Width + x) * 4;
    }

    private static byte ToByte(float value) => (byte)MathF.Round(Math.Clamp(value, 0f, 1f) * 255f);

    private static ushort ToUShort(float value) => (ushort)MathF.Round(Math.Clamp(value, 0f, 1f) * 65535f);
}
