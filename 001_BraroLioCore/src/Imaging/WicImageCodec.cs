/*
 * Decodes, inspects, resizes and encodes images through WIC, converting between WIC's BGRA, BGR
 * and 16-bit RGB layouts and the RGBA order of ImageBuffer. Each public entry point creates its
 * own factory, builds a short chain of COM objects, and releases them in a finally block with the
 * downstream objects first, so no COM object outlives the call. Pixel memory reaches native code
 * only through arrays pinned for the length of one copy or write. Encoding feeds pixels in strips
 * of bounded size, converting each strip to the chosen output layout.
 */
using System.Runtime.InteropServices;
using BraroLio.Core.Imaging.Interop;

namespace BraroLio.Core.Imaging;

/// <summary>
/// 使用 Windows Imaging Component（WIC）实现解码、缩放与编码。
/// </summary>
public static class WicImageCodec
{
    private const uint WICDecodeMetadataCacheOnDemand = 0x00000000u;
    private const uint WICBitmapEncoderNoCache = 0x00000002u;
    private const uint WICBitmapDitherTypeNone = 0x00000000u;
    private const uint WICBitmapPaletteTypeCustom = 0x00000000u;

    /// <summary>
    /// Interpolation modes chosen by Resize and by the preview path of Decode.
    /// </summary>
    private const uint WICBitmapInterpolationModeNearestNeighbor = 0x00000000u;
    private const uint WICBitmapInterpolationModeLinear = 0x00000001u;
    private const uint WICBitmapInterpolationModeFant = 0x00000003u;
    private const uint WICBitmapInterpolationModeHighQualityCubic = 0x00000004u;

    /// <summary>
    /// Reads only the first frame's size and pixel format and the container, without copying
    /// pixels. The reported file size is fileSizeBytes when positive, otherwise the stream length
    /// if the stream can seek, otherwise 0.
    /// </summary>
    public static ImageMetadata Inspect(Stream stream, long fileSizeBytes = 0)
    {
        var factory = WicNative.CreateFactory();
        IWICBitmapDecoder? decoder = null;
        IWICBitmapFrameDecode? frame = null;

        try
        {
            var comStream = new ManagedComStream(stream);
            factory.CreateDecoderFromStream(comStream, IntPtr.Zero, WICDecodeMetadataCacheOnDemand, out decoder);
            decoder.GetContainerFormat(out var container);
            decoder.GetFrame(0, out frame);
            frame.GetSize(out var width, out var height);
            frame.GetPixelFormat(out var pixelFormat);

            // Channels and alpha come from MapPixelFormat, not from the container. Formats it does
            // not list are reported as 8-bit, 3 channels, no alpha.
            var (bits, channels, hasAlpha) = MapPixelFormat(pixelFormat);
            var format = MapContainer(container);

            return new ImageMetadata(
                (int)width,
                (int)height,
                bits,
                channels,
                hasAlpha,
                format,
                fileSizeBytes > 0 ? fileSizeBytes : stream.CanSeek ? stream.Length : 0);
        }
        finally
        {
            // A step that threw leaves later variables null, and ReleaseCom skips them.
            ReleaseCom(frame);
            ReleaseCom(decoder);
            ReleaseCom(factory);
        }
    }

    /// <summary>
    /// Decodes the first frame into an ImageBuffer. When maxPreviewEdge is positive and either side
    /// exceeds it, the frame is first scaled with Fant interpolation so its longer side equals the
    /// edge. For example, 4000x3000 with edge 1000 gives scale 0.25 and a 1000x750 buffer.
    /// </summary>
    public static ImageBuffer Decode(Stream stream, int? maxPreviewEdge = null)
    {
        var factory = WicNative.CreateFactory();
        IWICBitmapDecoder? decoder = null;
        IWICBitmapFrameDecode? frame = null;
        IWICBitmapScaler? scaler = null;
        IWICFormatConverter? converter = null;

        try
        {
            var comStream = new ManagedComStream(stream);
            factory.CreateDecoderFromStream(comStream, IntPtr.Zero, WICDecodeMetadataCacheOnDemand, out decoder);
            decoder.GetFrame(0, out frame);
            frame.GetSize(out var width, out var height);
            frame.GetPixelFormat(out var pixelFormat);

            var (bits, _, hasAlpha) = MapPixelFormat(pixelFormat);
            var effectiveWidth = (int)width;
            var effectiveHeight = (int)height;

            // source is the last stage of the chain, either the frame or the scaler, and is what
            // the converter reads.
            IWICBitmapSource source = frame;

            if (maxPreviewEdge is > 0)
            {
                var edge = maxPreviewEdge.Value;
                if (effectiveWidth > edge || effectiveHeight > edge)
                {
                    var scale = (double)edge / Math.Max(effectiveWidth, effectiveHeight);
                    // Rounding can reach 0 on very thin images, so each side is clamped to at
                    // least 1. For example, 10000x3 with edge 500 gives 500x1 rather than 500x0.
                    var targetW = Math.Max(1, (int)Math.Round(effectiveWidth * scale));
                    var targetH = Math.Max(1, (int)Math.Round(effectiveHeight * scale));

                    factory.CreateBitmapScaler(out scaler);
                    scaler.Initialize(frame, (uint)targetW, (uint)targetH, WICBitmapInterpolationModeFant);
                    source = scaler;
                    effectiveWidth = targetW;
                    effectiveHeight = targetH;

                    // 预览时统一转 8 位，避免大块 UI 内存占用。
                    bits = 8;
                }
            }

            // Validation uses the final size and depth, so a scaled preview is checked against its
            // smaller dimensions.
            ImageBuffer.ValidateDimensions(effectiveWidth, effectiveHeight, bits);

            // Every 16-bit source, including 16-bit gray and 48bpp RGB, is converted to 64bpp
            // RGBA. The buffer therefore always holds four ushorts per pixel in RGBA order and
            // needs no channel swap.
            if (bits == 16)
            {
                var targetFormat = WicGuids.PixelFormat64bppRGBA;
                factory.CreateFormatConverter(out converter);
                converter.Initialize(source, ref targetFormat, WICBitmapDitherTypeNone, IntPtr.Zero, 0.0, WICBitmapPaletteTypeCustom);

                var buffer = ImageBuffer.Create16Bit(effectiveWidth, effectiveHeight, hasAlpha);
                var data = buffer.RawShorts16!;
                // Eight bytes per pixel. The checked casts make an oversized image throw instead
                // of passing a wrapped size to CopyPixels.
                var stride = checked((uint)(effectiveWidth * 4 * sizeof(ushort)));
                var bufferSize = checked((uint)(data.Length * sizeof(ushort)));

                // The array is pinned only while CopyPixels runs, so the GC cannot move it while
                // WIC writes into it.
                var handle = System.Runtime.InteropServices.GCHandle.Alloc(data, System.Runtime.InteropServices.GCHandleType.Pinned);
                try
                {
                    converter.CopyPixels(IntPtr.Zero, stride, bufferSize, handle.AddrOfPinnedObject());
                }
                finally
                {
                    handle.Free();
                }

                return buffer;
            }
            else
            {
                // Everything else, including indexed and gray sources, is converted to 32bpp BGRA.
                // Red and blue are then swapped to match ImageBuffer's RGBA order.
                var targetFormat = WicGuids.PixelFormat32bppBGRA;
                factory.CreateFormatConverter(out converter);
                converter.Initialize(source, ref targetFormat, WICBitmapDitherTypeNone, IntPtr.Zero, 0.0, WICBitmapPaletteTypeCustom);

                var buffer = ImageBuffer.Create8Bit(effectiveWidth, effectiveHeight, hasAlpha);
                var rgba = buffer.RawBytes8!;
                var stride = checked((uint)(effectiveWidth * 4));
                var bufferSize = checked((uint)rgba.Length);

                var handle = System.Runtime.InteropServices.GCHandle.Alloc(rgba, System.Runtime.InteropServices.GCHandleType.Pinned);
                try
                {
                    converter.CopyPixels(IntPtr.Zero, stride, bufferSize, handle.AddrOfPinnedObject());
                }
                finally
                {
                    handle.Free();
                }

                SwapRedBlueInPlace(rgba);
                return buffer;
            }
        }
        finally
        {
            // Released with downstream objects first: converter and scaler, then frame, decoder
            // and factory.
            ReleaseCom(converter);
            ReleaseCom(scaler);
            ReleaseCom(frame);
            ReleaseCom(decoder);
            ReleaseCom(factory);
        }
    }

    /// <summary>
    /// Scales to exactly newWidth x newHeight. Equal sizes return a clone, so the caller always
    /// receives a new buffer. 16-bit buffers go through ImageResampler, and 8-bit buffers are
    /// scaled by WIC.
    /// </summary>
    public static ImageBuffer Resize(ImageBuffer source, int newWidth, int newHeight, ImageResampleFilter filter)
    {
        ArgumentNullException.ThrowIfNull(source);
        ImageBuffer.ValidateDimensions(newWidth, newHeight, source.BitsPerChannel);

        if (source.Width == newWidth && source.Height == newHeight)
        {
            return source.Clone();
        }

        if (source.Is16Bit)
        {
            return ImageResampler.ResampleRgba16(source, newWidth, newHeight, filter);
        }

        // NearestNeighbor and Bilinear map directly. Any other filter uses Fant when both sides
        // shrink and high-quality cubic otherwise. For example, 800x600 to 400x300 uses Fant,
        // while 800x600 to 400x900 uses cubic.
        var interpolation = filter switch
        {
            ImageResampleFilter.NearestNeighbor => WICBitmapInterpolationModeNearestNeighbor,
            ImageResampleFilter.Bilinear => WICBitmapInterpolationModeLinear,
            _ => newWidth < source.Width && newHeight < source.Height
                ? WICBitmapInterpolationModeFant
                : WICBitmapInterpolationModeHighQualityCubic
        };

        var factory = WicNative.CreateFactory();
        IWICBitmapSource? sourceFrame = null;
        IWICBitmapScaler? scaler = null;

        try
        {
            var pixelFormat = WicGuids.PixelFormat32bppBGRA;
            // WIC is told the memory is 32bpp BGRA, so the pixels are copied with red and blue
            // exchanged. The source buffer itself is left unchanged.
            var rgbaCopy = new byte[source.GetReadOnlyBytes8().Length];
            ConvertRedBlueInPlace(source.GetReadOnlyBytes8(), rgbaCopy);

            var stride = checked((uint)(source.Width * 4));
            // Pinned only for CreateBitmapFromMemory. The handle is freed as soon as that call
            // returns, before the scaler is created.
            var handle = System.Runtime.InteropServices.GCHandle.Alloc(rgbaCopy, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                factory.CreateBitmapFromMemory(
                    (uint)source.Width,
                    (uint)source.Height,
                    ref pixelFormat,
                    stride,
                    (uint)rgbaCopy.Length,
                    handle.AddrOfPinnedObject(),
                    out sourceFrame);
            }
            finally
            {
                handle.Free();
            }

            factory.CreateBitmapScaler(out scaler);
            scaler.Initialize(sourceFrame, (uint)newWidth, (uint)newHeight, interpolation);

            // The output keeps the source's alpha flag. The scaled BGRA pixels are swapped back to
            // RGBA before returning.
            var output = ImageBuffer.Create8Bit(newWidth, newHeight, source.HasAlpha);
            var result = output.RawBytes8!;
            var resultStride = checked((uint)(newWidth * 4));
            var resultHandle = System.Runtime.InteropServices.GCHandle.Alloc(result, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                scaler.CopyPixels(IntPtr.Zero, resultStride, (uint)result.Length, resultHandle.AddrOfPinnedObject());
            }
            finally
            {
                resultHandle.Free();
            }

            SwapRedBlueInPlace(result);
            return output;
        }
        finally
        {
            ReleaseCom(scaler);
            ReleaseCom(sourceFrame);
            ReleaseCom(factory);
        }
    }

    /// <summary>
    /// Writes source as a single frame in the chosen container. Only Png, Jpg, Bmp and Tiff are
    /// accepted; any other format throws before a COM object is created. The order matters:
    /// initialize the frame, set its size and pixel format, write pixels, then commit the frame
    /// before the encoder.
    /// </summary>
    public static void Encode(ImageBuffer source, Stream output, ImageSaveOptions options)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(options);

        var containerFormat = options.Format switch
        {
            ImageFileFormat.Png => WicGuids.ContainerPng,
            ImageFileFormat.Jpg => WicGuids.ContainerJpeg,
            ImageFileFormat.Bmp => WicGuids.ContainerBmp,
            ImageFileFormat.Tiff => WicGuids.ContainerTiff,
            _ => throw new NotSupportedException($"WIC 编码器不支持直接写入格式：{options.Format}。")
        };

        var factory = WicNative.CreateFactory();
        IWICBitmapEncoder? encoder = null;
        IWICBitmapFrameEncode? frame = null;
        IPropertyBag2? propertyBag = null;

        try
        {
            var comStream = new ManagedComStream(output);
            factory.CreateEncoder(ref containerFormat, IntPtr.Zero, out encoder);
            // The encoder writes to the caller's stream through the adapter and does not close it.
            encoder.Initialize(comStream, WICBitmapEncoderNoCache);
            encoder.CreateNewFrame(out frame, out propertyBag);

            // Quality is clamped to 1..100 and written as a 0..1 float. For example, 85 becomes
            // 0.85 and 0 becomes 0.01.
            if (options.Format == ImageFileFormat.Jpg && propertyBag is not null)
            {
                var q = System.Math.Clamp(options.JpgQuality, 1, 100) / 100f;
                var property = new PropBag2
                {
                    dwType = 1,
                    vt = 4,
                    pstrName = "ImageQuality"
                };

                object value = q;
                propertyBag.Write(1, ref property, ref value);
            }

            // Runs after the optional quality is written, so the frame is initialized with that
            // property bag.
            frame.Initialize(propertyBag);
            frame.SetSize((uint)source.Width, (uint)source.Height);

            // 16-bit output needs all three: a 16-bit source, Preserve16Bit, and a format the
            // helper allows. Otherwise data is reduced to 8 bits per channel.
            if (source.Is16Bit && options.Preserve16Bit && ImageFormatHelper.Supports16BitOutput(options.Format))
            {
                WriteFrame16(frame, source);
            }
            else
            {
                WriteFrame8(frame, source, options);
            }

            frame.Commit();
            encoder.Commit();
        }
        finally
        {
            ReleaseCom(propertyBag);
            ReleaseCom(frame);
            ReleaseCom(encoder);
            ReleaseCom(factory);
        }
    }

    /// <summary>
    /// 编码时单次 <c>WritePixels</c> 条带缓冲的最大字节数。
    /// </summary>
    /// <remarks>
    /// 分块逐条喂入可把编码器端的临时内存限制在一个与图像大小无关的上限之内。
    /// </remarks>
    private const int MaxEncodeStripBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Returns the number of rows per WritePixels strip: as many rows as fit in
    /// MaxEncodeStripBytes, capped at 128 and at the image height, never below 1. A 4000-pixel BGRA
    /// row is 16000 bytes, so memory allows 262 rows and 128 is used. A 40000-pixel 48bpp row is
    /// 240000 bytes, which allows 17.
    /// </summary>
    private static int ComputeStreamingStripHeight(int height, int bytesPerRow)
    {
        // Heights of 0 or 1 and non-positive row sizes skip the division; the result is still at
        // least 1.
        if (height <= 1 || bytesPerRow <= 0)
        {
            return Math.Max(1, height);
        }

        var byMemory = Math.Max(1, MaxEncodeStripBytes / bytesPerRow);
        return Math.Min(height, Math.Min(byMemory, 128));
    }

    /// <summary>
    /// With alpha, the RGBA ushort buffer is written whole in one call. Without alpha, each strip
    /// drops the fourth channel to form 48bpp RGB.
    /// </summary>
    private static void WriteFrame16(IWICBitmapFrameEncode frame, ImageBuffer source)
    {
        var pixels = source.RawShorts16 ?? throw new InvalidOperationException("当前图像不是 16 位缓冲。");
        var w = source.Width;
        var h = source.Height;

        if (source.HasAlpha)
        {
            var guid = WicGuids.PixelFormat64bppRGBA;
            frame.SetPixelFormat(ref guid);

            var rowBytes = checked((uint)(w * 4 * sizeof(ushort)));
            var bufferSize = checked((uint)(pixels.Length * sizeof(ushort)));

            // 64bppRGBA 与 ImageBuffer 的 RGBA 布局相同，可整块直接写入，无需拷贝。
            var handle = System.Runtime.InteropServices.GCHandle.Alloc(pixels, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                frame.WritePixels((uint)h, rowBytes, bufferSize, handle.AddrOfPinnedObject());
            }
            finally
            {
                handle.Free();
            }
            return;
        }

        var guidOpaque = WicGuids.PixelFormat48bppRGB;
        frame.SetPixelFormat(ref guidOpaque);

        var channels = w * 3;
        var rowStride = checked((uint)(channels * sizeof(ushort)));
        var stripRows = ComputeStreamingStripHeight(h, (int)rowStride);
        // One strip buffer is reused and stays pinned for the whole loop, because every strip is
        // written from the same address.
        var stripBuf = new ushort[checked(stripRows * channels)];

        var pinned = System.Runtime.InteropServices.GCHandle.Alloc(stripBuf, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            var ptr = pinned.AddrOfPinnedObject();
            var y = 0;
            while (y < h)
            {
                // The last strip may be shorter. For example, height 300 with 128-row strips
                // writes 128, 128 and 44 rows.
                var stripRowCount = Math.Min(stripRows, h - y);
                var stripPixels = stripRowCount * w;

                // Source offset in ushorts. The buffer holds four channels per pixel whatever the
                // alpha flag says.
                var srcPos = y * w * 4;
                var dstPos = 0;
                for (var i = 0; i < stripPixels; i++)
                {
                    stripBuf[dstPos] = pixels[srcPos];
                    stripBuf[dstPos + 1] = pixels[srcPos + 1];
                    stripBuf[dstPos + 2] = pixels[srcPos + 2];
                    srcPos += 4;
                    dstPos += 3;
                }

                frame.WritePixels(
                    (uint)stripRowCount,
                    rowStride,
                    checked((uint)(stripRowCount * rowStride)),
                    ptr);

                y += stripRows;
            }
        }
        finally
        {
            pinned.Free();
        }
    }

    /// <summary>
    /// Writes 8 bits per channel from an 8-bit or 16-bit source. Alpha is kept as 32bpp BGRA only
    /// when the source has alpha and the format supports it. Otherwise the frame is 24bpp BGR, and
    /// any alpha is composited over the background colour from options.
    /// </summary>
    private static void WriteFrame8(IWICBitmapFrameEncode frame, ImageBuffer source, ImageSaveOptions options)
    {
        var w = source.Width;
        var h = source.Height;
        var wantAlpha = source.HasAlpha && ImageFormatHelper.SupportsAlpha(options.Format);
        var srcIs16 = source.Is16Bit;
        var srcBytes = srcIs16 ? null : source.RawBytes8;
        var srcShorts = srcIs16 ? source.RawShorts16 : null;

        if (wantAlpha)
        {
            var guid = WicGuids.PixelFormat32bppBGRA;
            frame.SetPixelFormat(ref guid);

            var rowStride = checked((uint)(w * 4));
            var stripRows = ComputeStreamingStripHeight(h, (int)rowStride);
            var stripBuf = new byte[checked(stripRows * (int)rowStride)];

            var pinned = System.Runtime.InteropServices.GCHandle.Alloc(stripBuf, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                var ptr = pinned.AddrOfPinnedObject();
                var y = 0;
                while (y < h)
                {
                    var stripRowCount = Math.Min(stripRows, h - y);
                    var stripPixels = stripRowCount * w;
                    // Element offset of the strip's first pixel, four elements per pixel in both
                    // the byte and ushort buffers.
                    var pix = y * w * 4;

                    if (srcIs16)
                    {
                        var sp = pix;
                        var dp = 0;
                        for (var i = 0; i < stripPixels; i++)
                        {
                            // Each 16-bit channel is reduced to 8 bits and reordered from RGBA to
                            // BGRA.
                            stripBuf[dp] = ConvertComponentTo8Bit(srcShorts![sp + 2]);
                            stripBuf[dp + 1] = ConvertComponentTo8Bit(srcShorts[sp + 1]);
                            stripBuf[dp + 2] = ConvertComponentTo8Bit(srcShorts[sp]);
                            stripBuf[dp + 3] = ConvertComponentTo8Bit(srcShorts[sp + 3]);
                            sp += 4;
                            dp += 4;
                        }
                    }
                    else
                    {
                        // 8-bit RGBA only needs red and blue exchanged, copied into the strip
                        // without touching the source.
                        ConvertRedBlueInPlace(srcBytes!.AsSpan(pix, stripPixels * 4), stripBuf.AsSpan(0, stripPixels * 4));
                    }

                    frame.WritePixels(
                        (uint)stripRowCount,
                        rowStride,
                        checked((uint)(stripRowCount * rowStride)),
                        ptr);

                    y += stripRows;
                }
            }
            finally
            {
                pinned.Free();
            }
            return;
        }

        var guidOpaque = WicGuids.PixelFormat24bppBGR;
        frame.SetPixelFormat(ref guidOpaque);

        var opaqueStride = checked((uint)(w * 3));
        var opaqueStripRows = ComputeStreamingStripHeight(h, (int)opaqueStride);
        var opaqueStripBuf = new byte[checked(opaqueStripRows * (int)opaqueStride)];

        // Background colour mixed in wherever alpha is below 255.
        var bgR = options.AlphaBackgroundR;
        var bgG = options.AlphaBackgroundG;
        var bgB = options.AlphaBackgroundB;

        var opaquePinned = System.Runtime.InteropServices.GCHandle.Alloc(opaqueStripBuf, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            var ptr = opaquePinned.AddrOfPinnedObject();
            var y = 0;
            while (y < h)
            {
                var stripRowCount = Math.Min(opaqueStripRows, h - y);
                var stripPixels = stripRowCount * w;
                var pix = y * w * 4;

                if (source.HasAlpha)
                {
                    if (srcIs16)
                    {
                        // 按 BGR 顺序输出：B 存于 [0]，G 于 [1]，R 于 [2]，半透明像素与背景色混合。
                        var sp = pix;
                        var dp = 0;
                        for (var i = 0; i < stripPixels; i++)
                        {
                            // Alpha is reduced to 8 bits first, so the blend uses the same 0..255
                            // weights as the 8-bit path.
                            var value = ConvertComponentTo8Bit(srcShorts![sp + 3]);
                            if (value == 255)
                            {
                                opaqueStripBuf[dp] = ConvertComponentTo8Bit(srcShorts[sp + 2]);
                                opaqueStripBuf[dp + 1] = ConvertComponentTo8Bit(srcShorts[sp + 1]);
                                opaqueStripBuf[dp + 2] = ConvertComponentTo8Bit(srcShorts[sp]);
                            }
                            else if (value == 0)
                            {
                                opaqueStripBuf[dp] = bgB;
                                opaqueStripBuf[dp + 1] = bgG;
                                opaqueStripBuf[dp + 2] = bgR;
                            }
                            else
                            {
                                // Rounded blend, (c*a + bg*(255-a) + 127) / 255. For example,
                                // c=200, a=128, bg=0 gives (25600+127)/255 = 100.
                                var inv = 255 - value;
                                opaqueStripBuf[dp] = (byte)((ConvertComponentTo8Bit(srcShorts[sp + 2]) * value + bgB * inv + 127) / 255);
                                opaqueStripBuf[dp + 1] = (byte)((ConvertComponentTo8Bit(srcShorts[sp + 1]) * value + bgG * inv + 127) / 255);
                                opaqueStripBuf[dp + 2] = (byte)((ConvertComponentTo8Bit(srcShorts[sp]) * value + bgR * inv + 127) / 255);
                            }

                            sp += 4;
                            dp += 3;
                        }
                    }
                    else
                    {
                        var sp = pix;
                        var dp = 0;
                        for (var i = 0; i < stripPixels; i++)
                        {
                            // Fully opaque and fully transparent pixels skip the arithmetic;
                            // partial alpha uses the same rounded blend as the 16-bit branch.
                            var value = srcBytes![sp + 3];
                            if (value == 255)
                            {
                                opaqueStripBuf[dp] = srcBytes[sp + 2];
                                opaqueStripBuf[dp + 1] = srcBytes[sp + 1];
                                opaqueStripBuf[dp + 2] = srcBytes[sp];
                            }
                            else if (value == 0)
                            {
                                opaqueStripBuf[dp] = bgB;
                                opaqueStripBuf[dp + 1] = bgG;
                                opaqueStripBuf[dp + 2] = bgR;
                            }
                            else
                            {
                                var inv = 255 - value;
                                opaqueStripBuf[dp] = (byte)((srcBytes[sp + 2] * value + bgB * inv + 127) / 255);
                                opaqueStripBuf[dp + 1] = (byte)((srcBytes[sp + 1] * value + bgG * inv + 127) / 255);
                                opaqueStripBuf[dp + 2] = (byte)((srcBytes[sp] * value + bgR * inv + 127) / 255);
                            }

                            sp += 4;
                            dp += 3;
                        }
                    }
                }
                else
                {
                    // 源不含 Alpha：直接按 BGR 顺序拷贝颜色通道。
                    if (srcIs16)
                    {
                        var sp = pix;
                        var dp = 0;
                        for (var i = 0; i < stripPixels; i++)
                        {
                            opaqueStripBuf[dp] = ConvertComponentTo8Bit(srcShorts![sp + 2]);
                            opaqueStripBuf[dp + 1] = ConvertComponentTo8Bit(srcShorts[sp + 1]);
                            opaqueStripBuf[dp + 2] = ConvertComponentTo8Bit(srcShorts[sp]);
                            sp += 4;
                            dp += 3;
                        }
                    }
                    else
                    {
                        var sp = pix;
                        var dp = 0;
                        for (var i = 0; i < stripPixels; i++)
                        {
                            opaqueStripBuf[dp] = srcBytes![sp + 2];
                            opaqueStripBuf[dp + 1] = srcBytes[sp + 1];
                            opaqueStripBuf[dp + 2] = srcBytes[sp];
                            sp += 4;
                            dp += 3;
                        }
                    }
                }

                frame.WritePixels(
                    (uint)stripRowCount,
                    opaqueStride,
                    checked((uint)(stripRowCount * opaqueStride)),
                    ptr);

                // Advancing by the full strip height is enough, because the last, shorter strip
                // ends the loop.
                y += opaqueStripRows;
            }
        }
        finally
        {
            opaquePinned.Free();
        }
    }

    /// <summary>
    /// Rounds to the nearest 8-bit value: 0 maps to 0, 65535 to 255, and 32896 to 128 via
    /// (32896*255+32767)/65535. The largest product still fits in an int.
    /// </summary>
    private static byte ConvertComponentTo8Bit(ushort component) => (byte)((component * 255 + 32767) / 65535);

    /// <summary>
    /// Copies four-byte pixels, exchanging bytes 0 and 2. This converts RGBA to BGRA or back. The
    /// destination must be at least as long as the source, and the length is expected to be a
    /// multiple of 4.
    /// </summary>
    private static void ConvertRedBlueInPlace(ReadOnlySpan<byte> source, Span<byte> destination)
    {
        for (var i = 0; i < source.Length; i += 4)
        {
            destination[i] = source[i + 2];
            destination[i + 1] = source[i + 1];
            destination[i + 2] = source[i];
            destination[i + 3] = source[i + 3];
        }
    }

    /// <summary>
    /// Performs the same exchange in place, after WIC has written BGRA into a buffer that
    /// ImageBuffer reads as RGBA.
    /// </summary>
    private static void SwapRedBlueInPlace(Span<byte> data)
    {
        for (var i = 0; i < data.Length; i += 4)
        {
            (data[i], data[i + 2]) = (data[i + 2], data[i]);
        }
    }

    /// <summary>
    /// Classifies a pixel format as bits per channel, channels and alpha. All 64bpp variants,
    /// premultiplied or not, count as 16-bit with alpha. Indexed formats are reported as 8-bit,
    /// four channels, with alpha. Anything unlisted, such as 24bpp BGR or CMYK, falls through to
    /// 8-bit, 3 channels, no alpha.
    /// </summary>
    private static (int bits, int channels, bool hasAlpha) MapPixelFormat(Guid pixelFormat)
    {
        if (pixelFormat == WicGuids.PixelFormat64bppRGBA ||
            pixelFormat == WicGuids.PixelFormat64bppPRGBA ||
            pixelFormat == WicGuids.PixelFormat64bppBGRA ||
            pixelFormat == WicGuids.PixelFormat64bppPBGRA)
        {
            return (16, 4, true);
        }

        if (pixelFormat == WicGuids.PixelFormat48bppRGB || pixelFormat == WicGuids.PixelFormat48bppBGR)
        {
            return (16, 3, false);
        }

        if (pixelFormat == WicGuids.PixelFormat16bppGray)
        {
            return (16, 1, false);
        }

        if (pixelFormat == WicGuids.PixelFormat32bppBGRA ||
            pixelFormat == WicGuids.PixelFormat32bppPBGRA ||
            pixelFormat == WicGuids.PixelFormat32bppRGBA ||
            pixelFormat == WicGuids.PixelFormat32bppPRGBA)
        {
            return (8, 4, true);
        }

        if (pixelFormat == WicGuids.PixelFormat8bppGray)
        {
            return (8, 1, false);
        }

        if (pixelFormat == WicGuids.PixelFormat8bppIndexed ||
            pixelFormat == WicGuids.PixelFormat4bppIndexed ||
            pixelFormat == WicGuids.PixelFormat1bppIndexed)
        {
            return (8, 4, true);
        }

        return (8, 3, false);
    }

    /// <summary>
    /// Unlisted containers give Unknown rather than throwing, so Inspect still returns metadata for
    /// them.
    /// </summary>
    private static ImageFileFormat MapContainer(Guid container)
    {
        if (container == WicGuids.ContainerPng) return ImageFileFormat.Png;
        if (container == WicGuids.ContainerJpeg) return ImageFileFormat.Jpg;
        if (container == WicGuids.ContainerBmp) return ImageFileFormat.Bmp;
        if (container == WicGuids.ContainerIco) return ImageFileFormat.Ico;
        if (container == WicGuids.ContainerTiff) return ImageFileFormat.Tiff;
        return ImageFileFormat.Unknown;
    }

    /// <summary>
    /// Skips null and non-COM objects, so finally blocks can pass variables that were never
    /// assigned.
    /// </summary>
    private static void ReleaseCom(object? comObject)
    {
        if (comObject is not null && Marshal.IsComObject(comObject))
        {
            Marshal.ReleaseComObject(comObject);
        }
    }
}
