/*
 * Holds one decoded image as per-pixel float planes: base color, alpha, height, normal X/Y/Z, AO,
 * roughness and metallic, each indexed row * Width + x. It builds RGBA ImageBuffers from those
 * planes whenever asked. ToMapBuffer picks one preview kind, and RenderLitPreview shades a lit
 * preview in parallel rows. BuildPipelineOutputs gets export plans from
 * SingleImagePbrProcessor.RoleSpecBuilder and sends each role key to a channel packer. No method
 * here writes to the planes, so any number of previews and exports can be taken from the same data
 * in any order.
 */
namespace BraroLio.Core.Imaging;

/// <summary>
/// 单图 PBR 拆分处理过程中的内存态贴图集合（方案 B）。
/// 每张图只解码一次入内存，调整参数时只在本集合上重算、重新编码预览，绝不重读磁盘。
/// BaseColor / 高度 / 各掩码灰度保存为 [0,1] 浮点；法线单独保存 X / Y(左手) / Z，
/// DirectX / OpenGL 绿通道翻转只在按协议导出法线时动态进行（铁律：同一源图只能读一次）。
/// </summary>
public sealed class SingleImagePbrMapSet
{
    /// <summary>
    /// Base color is treated as gamma-encoded: RenderLitPreview raises each channel to the power
    /// 2.2 before lighting and converts back afterwards.
    /// </summary>
    private readonly float[] _baseR;
    private readonly float[] _baseG;
    private readonly float[] _baseB;
    private readonly float[] _alpha;
    private readonly float[] _height;
    private readonly float[] _normalX;
    /// <summary>
    /// Y is kept in the OpenGL sense, so only a DirectX export negates it (see CreateNormalBuffer).
    /// </summary>
    private readonly float[] _normalYOpenGL;
    private readonly float[] _normalZ;
    private readonly float[] _ao;
    private readonly float[] _roughness;
    private readonly float[] _metallic;

    /// <summary>
    /// The array references are stored as given, with no length check. Every loop assumes each
    /// plane has Width * Height elements.
    /// </summary>
    internal SingleImagePbrMapSet(
        int width,
        int height,
        bool hasAlpha,
        bool isSeamless,
        PbrNormalConvention defaultNormalConvention,
        float[] baseR,
        float[] baseG,
        float[] baseB,
        float[] alpha,
        float[] height16,
        float[] normalX,
        float[] normalYOpenGL,
        float[] normalZ,
        float[] ao,
        float[] roughness,
        float[] metallic)
    {
        Width = width;
        Height = height;
        HasAlpha = hasAlpha;
        IsSeamless = isSeamless;
        DefaultNormalConvention = defaultNormalConvention;
        _baseR = baseR;
        _baseG = baseG;
        _baseB = baseB;
        _alpha = alpha;
        // The height16 plane is the single height source for both the 8-bit and the 16-bit
        // outputs.
        _height = height16;
        _normalX = normalX;
        _normalYOpenGL = normalYOpenGL;
        _normalZ = normalZ;
        _ao = ao;
        _roughness = roughness;
        _metallic = metallic;
    }

    public int Width { get; }
    public int Height { get; }
    public bool HasAlpha { get; }
    public bool IsSeamless { get; }
    public PbrNormalConvention DefaultNormalConvention { get; }

    /// <summary>
    /// These spans view the live arrays read-only and copy nothing.
    /// </summary>
    public ReadOnlySpan<float> HeightSpan => _height;
    public ReadOnlySpan<float> AoSpan => _ao;
    public ReadOnlySpan<float> RoughnessSpan => _roughness;
    public ReadOnlySpan<float> MetallicSpan => _metallic;

    /// <summary>由当前浮点贴图实时合成单张预览图（不落盘）。高度图预览保留线性分布。</summary>
    public ImageBuffer ToMapBuffer(
        PbrPreviewMapKind kind,
        PbrNormalConvention? normalConventionOverride = null,
        bool preserve16Bit = false)
    {
        // 真实光照预览走线程池并行着色（按行分块）。
        if (kind == PbrPreviewMapKind.LitSurface)
        {
            // The lit preview always uses default settings here, so normalConventionOverride and
            // preserve16Bit have no effect for this kind.
            return RenderLitPreview();
        }

        // Smoothness is the roughness plane inverted. Any kind not listed falls back to base
        // color.
        return kind switch
        {
            PbrPreviewMapKind.BaseColor => CreateBaseColorBuffer(),
            // 不再压成柔和灰度：高度图保留线性分布。
            PbrPreviewMapKind.Height => CreateGrayBuffer(_height, false, preserve16Bit),
            PbrPreviewMapKind.Normal => CreateNormalBuffer(normalConventionOverride ?? DefaultNormalConvention),
            PbrPreviewMapKind.AmbientOcclusion => CreateGrayBuffer(_ao, false, false),
            PbrPreviewMapKind.Roughness => CreateGrayBuffer(_roughness, false, false),
            PbrPreviewMapKind.Smoothness => CreateGrayBuffer(_roughness, true, false),
            PbrPreviewMapKind.Metallic => CreateGrayBuffer(_metallic, false, false),
            _ => CreateBaseColorBuffer()
        };
    }

    /// <summary>
    /// Writes 255 to every fourth byte starting at offset 3, which is the alpha byte of each RGBA
    /// pixel.
    /// </summary>
    private void ForceOpaqueAlpha(ImageBuffer buffer)
    {
        var span = buffer.GetBytes8();
        for (var index = 3; index < span.Length; index += 4)
        {
            span[index] = 255;
        }
    }

    /// <summary>
    /// 真实光照预览（实时重算，参数改动即刷新）。
    /// 光照在线性空间求值（sRGB gamma 2.2）：Lambert 漫反射 + GGX 镜面 + 环境光，
    /// 可选按高度取样的软阴影。光源方向由设置中的方位角 / 仰角决定，
    /// 视线固定为 Z+（正面观察）。
    /// </summary>
    public ImageBuffer RenderLitPreview(
        PbrLitPreviewSettings? settings = null,
        CancellationToken ct = default)
    {
        var resolved = settings ?? new PbrLitPreviewSettings();
        var azimuthRadians = resolved.LightAzimuthDegrees * (MathF.PI / 180f);
        // The elevation is clamped to 5–89 degrees so the light always sits above the surface; for
        // example, 0 degrees becomes 5.
        var elevationRadians = Math.Clamp(resolved.LightElevationDegrees, 5f, 89f) * (MathF.PI / 180f);
        var lightIntensity = Math.Clamp(resolved.LightIntensity, 0.1f, 4f);
        var ambientIntensity = Math.Clamp(resolved.AmbientIntensity, 0.02f, 1.5f);

        // The light vector has unit length. For azimuth 0 and elevation 45 it is (0.707, 0,
        // 0.707).
        var elevationCos = MathF.Cos(elevationRadians);
        var lx = elevationCos * MathF.Cos(azimuthRadians);
        var ly = elevationCos * MathF.Sin(azimuthRadians);
        var lz = MathF.Sin(elevationRadians);

        // 固定观察方向（Z+，正对表面）算半角向量
        var hx = lx;
        var hy = ly;
        // Adding the view vector (0,0,1) gives the half vector. For the light above it is (0.707,
        // 0, 1.707), which normalizes to (0.383, 0, 0.924).
        var hz = lz + 1f;
        var hLength = MathF.Sqrt(hx * hx + hy * hy + hz * hz);
        if (hLength > 1e-5f)
        {
            hx /= hLength;
            hy /= hLength;
            hz /= hLength;
        }

        // 高度软阴影：朝光源方向取样判断高处是否遮挡（软遮蔽，0~72%）
        var shadowSteps = resolved.HeightParallaxShadow ? 4 : 0;
        // The radius is 1.5% of the shorter side, clamped to 1.5–12 px. A 1024 px image gets 12,
        // and a 64 px image gets 1.5.
        var shadowRadius = Math.Clamp(Math.Min(Width, Height) * 0.015f, 1.5f, 12f);
        var stepDx = lx;
        var stepDy = -ly; // OpenGL 左手：化回缓冲行坐标（下为正）
        // The checked multiply throws OverflowException for huge sizes instead of allocating a
        // wrapped length.
        var dst = new byte[checked(Width * Height * 4)];

        // 按行并行：各行独立写入，无共享状态。
        Parallel.For(0, Height, row =>
        {
            ct.ThrowIfCancellationRequested();
            var rowOffset = row * Width;
            for (var x = 0; x < Width; x++)
            {
                var i = rowOffset + x;
                var nx = _normalX[i];
                var ny = _normalYOpenGL[i];
                var nz = _normalZ[i];

                var ndotl = MathF.Max(0f, nx * lx + ny * ly + nz * lz);
                var ndoth = MathF.Max(0f, nx * hx + ny * hy + nz * hz);
                // With the view fixed at Z+, view·half equals hz. This value drives only the
                // Fresnel term.
                var vndotn = MathF.Max(0f, hz);
                // The 0.001 floor keeps the geometry and specular denominators away from zero on
                // sideways normals.
                var ndotv = MathF.Max(0.001f, nz);

                var r = MathF.Pow(_baseR[i], 2.2f);
                var g = MathF.Pow(_baseG[i], 2.2f);
                var b = MathF.Pow(_baseB[i], 2.2f);
                var metallic = _metallic[i];
                // The 0.06 roughness floor stops the GGX lobe from collapsing into a one-pixel
                // spike.
                var roughness = Math.Clamp(_roughness[i], 0.06f, 1f);
                // 直接采样高度生成软阴影，AO 作为环境遮蔽保留。
                var ao = _ao[i];

                // 高度软阴影（朝光源方向取样遮挡）。
                var shadow = 1f;
                // Pixels facing away from the light get no direct light anyway, so they skip the
                // height sampling.
                if (shadowSteps > 0 && ndotl > 0.01f)
                {
                    var h0 = _height[i];
                    var occlusion = 0f;
                    for (var s = 1; s <= shadowSteps; s++)
                    {
                        // The samples fall at quarter steps of the radius, so a radius of 12
                        // samples at 3, 6, 9 and 12 px toward the light.
                        var d = shadowRadius * (s / (float)shadowSteps);
                        var sx = CameraCorrection.WrapOrClampIndex((int)MathF.Round(x + (stepDx * d)), Width, IsSeamless);
                        var sy = CameraCorrection.WrapOrClampIndex((int)MathF.Round(row + (stepDy * d)), Height, IsSeamless);
                        var dh = _height[(sy * Width) + sx] - h0;
                        if (dh > 0.01f)
                        {
                            // Occlusion grows with the height rise and weakens as the light
                            // climbs. With dh 0.1 and lz 0.707 it is 0.3 × 0.54 ≈ 0.16. Only the
                            // strongest sample counts, and the 0.72 cap keeps at least 28% of the
                            // light.
                            var occ = Math.Clamp(dh * 3f * (1f - (lz * 0.65f)), 0f, 0.72f);
                            if (occ > occlusion)
                            {
                                occlusion = occ;
                            }
                        }
                    }

                    shadow = 1f - occlusion;
                }

                float specularR;
                float specularG;
                float specularB;
                float f0R;
                float f0G;
                float f0B;
                {
                    // GGX / Trowbridge-Reitz + Smith + Fresnel-Schlick（与 UE 默认一致的 PBR 镜面）
                    var gA = roughness * roughness;
                    var gA2 = gA * gA;
                    var gDenom = ((ndoth * ndoth) * (gA2 - 1f)) + 1f;
                    // The 1e-5 term prevents division by zero when gA2 and the denominator are
                    // both tiny.
                    var ggxD = gA2 / (MathF.PI * gDenom * gDenom + 1e-5f);

                    // k = (roughness + 1)² / 8 is the Schlick-GGX remap for direct light;
                    // roughness 0.5 gives 0.281.
                    var k = ((roughness + 1f) * (roughness + 1f)) * 0.125f;
                    var gNdotV = ndotv / ((ndotv * (1f - k)) + k);
                    var gNdotL = ndotl / ((ndotl * (1f - k)) + k);
                    var geometry = gNdotV * gNdotL;

                    // F0 is 0.04 for dielectrics and blends toward the base color as metallic
                    // approaches 1. The ambient block reuses it.
                    f0R = CameraCorrection.Lerp(0.04f, r, metallic);
                    f0G = CameraCorrection.Lerp(0.04f, g, metallic);
                    f0B = CameraCorrection.Lerp(0.04f, b, metallic);
                    var fresnel = MathF.Pow(1f - vndotn, 5f);
                    var fR = f0R + ((1f - f0R) * fresnel);
                    var fG = f0G + ((1f - f0G) * fresnel);
                    var fB = f0B + ((1f - f0B) * fresnel);

                    // The 0.05 floor stops grazing pixels from dividing by almost zero.
                    var denom = MathF.Max(4f * ndotv * ndotl, 0.05f);
                    var specRaw = (ggxD * geometry) / denom;
                    // 镜面上限 2.5：避免过强高光压平高度细节
                    var specStrength = MathF.Min(specRaw, 2.5f);

                    // Lambert 漫反射（金属无漫反射）
                    var diffuseTerm = (1f - metallic) / MathF.PI;
                    var diffuseR = r * diffuseTerm;
                    var diffuseG = g * diffuseTerm;
                    var diffuseB = b * diffuseTerm;

                    // Despite the names, these three values hold the whole direct term:
                    // energy-split diffuse plus specular, scaled by N·L, shadow and light
                    // intensity.
                    specularR = (diffuseR * (1f - fR) + specStrength * fR) * ndotl * shadow * lightIntensity;
                    specularG = (diffuseG * (1f - fG) + specStrength * fG) * ndotl * shadow * lightIntensity;
                    specularB = (diffuseB * (1f - fB) + specStrength * fB) * ndotl * shadow * lightIntensity;
                }

                {
                    // Ambient: albedo-tinted diffuse plus F0-tinted reflection scaled by smoothness.
                    // AO darkens ambient only.
                    var upFacing = 0.72f + (0.28f * ny);
                    var ambientR = ((r * (1f - (metallic * 0.85f))) + (f0R * (1f - (roughness * 0.65f)) * 0.55f))
                                   * ambientIntensity * upFacing * ao;
                    var ambientG = ((g * (1f - (metallic * 0.85f))) + (f0G * (1f - (roughness * 0.65f)) * 0.55f))
                                   * ambientIntensity * upFacing * ao;
                    var ambientB = ((b * (1f - (metallic * 0.85f))) + (f0B * (1f - (roughness * 0.65f)) * 0.55f))
                                   * ambientIntensity * upFacing * ao;

                    // Direct and ambient light are summed, clamped to 1 and gamma-encoded, so
                    // overbright pixels saturate to white.
                    var litR = LinearToSrgb(specularR + ambientR);
                    var litG = LinearToSrgb(specularG + ambientG);
                    var litB = LinearToSrgb(specularB + ambientB);

                    var pixel = i * 4;
                    dst[pixel] = ToByte(litR);
                    dst[pixel + 1] = ToByte(litG);
                    dst[pixel + 2] = ToByte(litB);
                    // Alpha passes through only when the source had it; otherwise the pixel is
                    // opaque.
                    dst[pixel + 3] = HasAlpha ? ToByte(_alpha[i]) : (byte)255;
                }
            }
        });

        return ImageBuffer.Create8Bit(Width, Height, HasAlpha, dst);
    }

    public IReadOnlyList<PbrGeneratedOutputItem> BuildPipelineOutputs(PbrPipelineExportOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Unknown target formats fall back to PNG.
        var format = options.TargetFormat == ImageFileFormat.Unknown
            ? ImageFileFormat.Png
            : options.TargetFormat;

        // The number and order of the outputs follow the returned plan list exactly.
        var plans = SingleImagePbrProcessor.RoleSpecBuilder(options, format);
        var items = new List<PbrGeneratedOutputItem>(plans.Count);
        foreach (var plan in plans)
        {
            items.Add(BuildOutputItem(plan, options));
        }

        return items;
    }

    internal PbrGeneratedOutputItem BuildOutputItem(SingleImagePbrProcessor.ExportItemSpec plan, PbrPipelineExportOptions options)
    {
        // Role keys are matched as exact strings, and an unknown key throws.
        var buffer = plan.RoleKey switch
        {
            "baseColor" => CreateBaseColorBuffer(),
            "normal" => CreateNormalBuffer(plan.NormalConvention),
            "metallicSmoothness" => CreateMetallicSmoothnessBuffer(options.UnityStandardMirrorRgbMetallic),
            "ao" => CreateGrayBuffer(_ao, false, false),
            "maskMap" => CreateMaskMapBuffer(),
            "orm" => CreateOrmBuffer(),
            "roughness" => CreateGrayBuffer(_roughness, false, false),
            "metallic" => CreateGrayBuffer(_metallic, false, false),
            "height" => CreateGrayBuffer(_height, false, plan.Is16Bit),
            _ => throw new InvalidOperationException($"未知的导出贴图角色：{plan.RoleKey}")
        };

        return new PbrGeneratedOutputItem(
            plan.RoleKey,
            plan.DisplayName,
            plan.Suffix,
            buffer,
            plan.Format,
            plan.Is16Bit,
            plan.EngineUsageHint);
    }

    /// <summary>
    /// The alpha channel comes from the source when it has one; otherwise it is forced to 255.
    /// </summary>
    private ImageBuffer CreateBaseColorBuffer()
    {
        var buffer = ImageBuffer.Create8Bit(Width, Height, HasAlpha);
        buffer.ApplyChannelNormalized(0, _baseR);
        buffer.ApplyChannelNormalized(1, _baseG);
        buffer.ApplyChannelNormalized(2, _baseB);
        if (HasAlpha)
        {
            buffer.ApplyChannelNormalized(3, _alpha);
        }
        else
        {
            ForceOpaqueAlpha(buffer);
        }

        return buffer;
    }

    private ImageBuffer CreateNormalBuffer(PbrNormalConvention convention)
    {
        // 法线由 [-1,1] 编码到 [0,1]；DirectX 约定只翻转绿通道（Y）。
        var buffer = ImageBuffer.Create8Bit(Width, Height, false);
        var span = buffer.GetBytes8();
        // DirectX negates Y before encoding. For ny = 0.5, OpenGL gives byte 191 and DirectX gives
        // 64.
        var flipY = convention == PbrNormalConvention.DirectX;
        var totalPixels = Width * Height;
        for (var index = 0; index < totalPixels; index++)
        {
            var offset = index * 4;
            span[offset] = ToByte((_normalX[index] * 0.5f) + 0.5f);
            span[offset + 1] = ToByte(((_normalYOpenGL[index] * (flipY ? -1f : 1f)) * 0.5f) + 0.5f);
            span[offset + 2] = ToByte((_normalZ[index] * 0.5f) + 0.5f);
            span[offset + 3] = 255;
        }

        return buffer;
    }

    /// <summary>
    /// R holds metallic, and G and B either copy it or stay 0. A holds smoothness, which is 1 −
    /// roughness.
    /// </summary>
    private ImageBuffer CreateMetallicSmoothnessBuffer(bool mirrorRgb)
    {
        var buffer = ImageBuffer.Create8Bit(Width, Height, true);
        var span = buffer.GetBytes8();
        var totalPixels = Width * Height;
        for (var index = 0; index < totalPixels; index++)
        {
            var offset = index * 4;
            var metallicByte = ToByte(_metallic[index]);
            span[offset] = metallicByte;
            span[offset + 1] = mirrorRgb ? metallicByte : (byte)0;
            span[offset + 2] = mirrorRgb ? metallicByte : (byte)0;
            span[offset + 3] = ToByte(1f - _roughness[index]);
        }

        return buffer;
    }

    /// <summary>
    /// R holds metallic, G holds AO, B is fixed at 0 and A holds smoothness (1 − roughness).
    /// </summary>
    private ImageBuffer CreateMaskMapBuffer()
    {
        var buffer = ImageBuffer.Create8Bit(Width, Height, true);
        var span = buffer.GetBytes8();
        var totalPixels = Width * Height;
        for (var index = 0; index < totalPixels; index++)
        {
            var offset = index * 4;
            span[offset] = ToByte(_metallic[index]);
            span[offset + 1] = ToByte(_ao[index]);
            span[offset + 2] = 0;
            span[offset + 3] = ToByte(1f - _roughness[index]);
        }

        return buffer;
    }

    /// <summary>
    /// R holds AO, G holds roughness and B holds metallic, with alpha fixed at 255.
    /// </summary>
    private ImageBuffer CreateOrmBuffer()
    {
        var buffer = ImageBuffer.Create8Bit(Width, Height, false);
        var span = buffer.GetBytes8();
        var totalPixels = Width * Height;
        for (var index = 0; index < totalPixels; index++)
        {
            var offset = index * 4;
            span[offset] = ToByte(_ao[index]);
            span[offset + 1] = ToByte(_roughness[index]);
            span[offset + 2] = ToByte(_metallic[index]);
            span[offset + 3] = 255;
        }

        return buffer;
    }

    /// <summary>
    /// These loops run over values.Length rather than Width * Height, so the passed plane sets how
    /// many pixels are written.
    /// </summary>
    private ImageBuffer CreateGrayBuffer(float[] values, bool invert, bool preserve16Bit)
    {
        var buffer = preserve16Bit
            ? ImageBuffer.Create16Bit(Width, Height, false)
            : ImageBuffer.Create8Bit(Width, Height, false);

        if (preserve16Bit)
        {
            // The 16-bit path writes four ushorts per pixel, with alpha at ushort.MaxValue.
            var span = buffer.GetShorts16();
            for (var index = 0; index < values.Length; index++)
            {
                var value = invert ? 1f - values[index] : values[index];
                var gray = ToUInt16(value);
                var offset = index * 4;
                span[offset] = gray;
                span[offset + 1] = gray;
                span[offset + 2] = gray;
                span[offset + 3] = ushort.MaxValue;
            }
        }
        else
        {
            var span = buffer.GetBytes8();
            for (var index = 0; index < values.Length; index++)
            {
                var value = invert ? 1f - values[index] : values[index];
                var gray = ToByte(value);
                var offset = index * 4;
                span[offset] = gray;
                span[offset + 1] = gray;
                span[offset + 2] = gray;
                span[offset + 3] = 255;
            }
        }

        return buffer;
    }

    /// <summary>
    /// This is a pure 2.2 power curve, matching the 2.2 decode in RenderLitPreview.
    /// </summary>
    private static float LinearToSrgb(float value)
        => MathF.Pow(Math.Clamp(value, 0f, 1f), 1f / 2.2f);

    /// <summary>
    /// MathF.Round rounds half to even, so 0.5 maps to 127.5 and then to 128; values outside [0,1]
    /// clamp to 0 or 255.
    /// </summary>
    private static byte ToByte(float value)
        => (byte)Math.Clamp((int)MathF.Round(value * 255f), 0, 255);

    /// <summary>
    /// By the same half-to-even rule, 0.5 maps to 32767.5 and then to 32768.
    /// </summary>
    private static ushort ToUInt16(float value)
        => (ushort)Math.Clamp((int)MathF.Round(value * 65535f), 0, ushort.MaxValue);
}
