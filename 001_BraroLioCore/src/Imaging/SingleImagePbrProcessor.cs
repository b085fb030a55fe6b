/*
 * Plans and runs the export of a generated PBR set to disk. GetPipelinePresetInfo supplies
 * per-pipeline text for display. BuildExportPlan turns options into concrete file paths without
 * writing anything. ExportAsync rebuilds that plan, runs Generate, pairs each planned item with
 * its RoleSpecBuilder spec by role key and saves it through ImageService. Overwritten files are
 * backed up through a ToolBackupService session that opens only when the plan lists files to
 * overwrite; Commit is also called on the cancel and error paths.
 */
using System.Buffers;

namespace BraroLio.Core.Imaging;

/// <summary>
/// 「单图 → 可直接拖进引擎材质球」的一站式管线。
/// 在 <see cref="SingleImagePbrProcessor.Generate"/> 生成的全套 PBR 数据基础上，再叠加几层相互独立的能力：
/// <list type="number">
/// <item><description>根据目标渲染管线（Unity Standard、Unity HDRP、Unreal ORM 等）自动规划输出张数、命名后缀与导出格式；</description></item>
/// <item><description>在用户选择“覆盖已有 PBR 贴图”时，先通过工具箱备份会话备份将被覆盖的旧文件；</description></item>
/// <item><description>使用独立进度句柄上报当前张数；</description></item>
/// <item><description>提供纯报告型的引擎导入核对清单，告知用户在引擎里哪些贴图要取消 sRGB。</description></item>
/// </list>
/// 本类是纯静态实现，无状态；整条链路是把 <see cref="SingleImagePbrMapSet"/>
/// 与 <see cref="ImageService"/> 串起来再加一层引擎友好的规划与备份编排。
/// </summary>
public static partial class SingleImagePbrProcessor
{
    /// <summary>
    /// 取某一目标管线对应的导出规划元数据，供 UI 显示「会输出几张文件什么后缀」「算哪种法线朝向」
    /// 「如何在引擎里导入」等信息。
    /// </summary>
    public static PbrPipelinePresetInfo GetPipelinePresetInfo(PbrTargetPipeline pipeline) => pipeline switch
    {
        PbrTargetPipeline.UnityStandardMetallic => new(
            Pipeline: pipeline,
            Title: "Unity 标准 / URP（金属度 + 光滑度）",
            ShortTitle: "Unity / URP",
            Description: "自动打包成 Unity 可直接拖入材质球的格式：Albedo、OpenGL 法线、MetallicSmoothness（带光滑度 Alpha）和 Occlusion。",
            DefaultNormalConvention: PbrNormalConvention.OpenGL,
            EngineImportChecklist: new[]
            {
                "把 _Albedo、_Normal、_MetallicSmoothness、_Occlusion 一起放进 Unity 项目的 Assets 文件夹。",
                "选中 _Normal，在 Inspector 把 Texture Type 改为 Normal map。",
                "选中 _MetallicSmoothness 和 _Occlusion（以及 _Height），取消勾选 sRGB (Color Texture)。"
            }),
        PbrTargetPipeline.UnityHdrpMaskMap => new(
            Pipeline: pipeline,
            Title: "Unity HDRP（高清渲染管线 Mask Map）",
            ShortTitle: "Unity HDRP",
            Description: "按 HDRP 规范打包四通道 Mask Map（R=金属度，G=AO，B=0，A=光滑度）并配 OpenGL 法线贴图。",
            DefaultNormalConvention: PbrNormalConvention.OpenGL,
            EngineImportChecklist: new[]
            {
                "把 _BaseMap、_Normal、_MaskMap（以及可选 _Height）放进 Unity 项目文件夹。",
                "选中 _Normal，把 Texture Type 改为 Normal map。",
                "选中 _MaskMap 与 _Height，取消勾选 sRGB (Color Texture)。"
            }),
        PbrTargetPipeline.UnrealOrm => new(
            Pipeline: pipeline,
            Title: "虚幻引擎 UE4 / UE5（ORM 复合贴图 + DirectX 法线）",
            ShortTitle: "Unreal (ORM)",
            Description: "按虚幻引擎默认规范生成：DirectX（-Y）法线贴图，并将 AO / 粗糙度 / 金属度合成单张无透明 ORM 贴图省显存。",
            DefaultNormalConvention: PbrNormalConvention.DirectX,
            EngineImportChecklist: new[]
            {
                "把 _BaseColor、_Normal、_ORM（以及可选 _Height）导入 UE 项目的 Content 文件夹。",
                "双击打开 _ORM，在右侧细节面板取消勾选 sRGB（压缩设置选 Masks）。",
                "_Normal 已按 UE DirectX 朝向生成，导入时会自动识别为 Normalmap，无需在贴图里再勾 Flip Green Channel。"
            }),
        _ => new(
            Pipeline: pipeline,
            Title: "通用独立贴图（每张贴图单独输出）",
            ShortTitle: "独立全套",
            Description: "分别输出 BaseColor、Height、Normal、AO、Roughness、Metallic 独立图片，方便给 Blender 或任意自定义着色器使用。",
            DefaultNormalConvention: PbrNormalConvention.OpenGL,
            EngineImportChecklist: new[]
            {
                "基础色贴图保持 sRGB 色彩空间。",
                "法线、AO、粗糙度、金属度和高度图属于数据贴图，在软件/引擎里请设为 Non-Color / 取消勾选 sRGB。"
            })
    };

    /// <summary>
    /// 对一张源图执行「一键生成」：
    /// 先跑 <see cref="SingleImagePbrProcessor.Generate"/> 得到全套 PBR 图，
    /// 然后按 <paramref name="exportOptions"/> 的目标管线（Unity、虚幻等）规划好的文件清单，通过
    /// <see cref="ImageService"/> 保存在指定文件夹里。
    /// <para>
    /// <list type="bullet">
    /// <item><description>输出张数由「目标管线预设 + 各角色开关」共同决定；</description></item>
    /// <item><description>文件命名为 <c>{文件名}_{角色后缀}.{目标格式}</c>（如 <c>木纹_Albedo.png</c>、<c>木纹_ORM.tga</c>），
    /// 方便批量拖入引擎后按后缀识别；</description></item>
    /// <item><description>开启覆盖备份且确有文件将被覆盖时，走 <see cref="ToolBackupService.BeginSession"/>
    /// 在覆盖前备份旧文件；</description></item>
    /// <item><description>进度以独立的 <see cref="IProgress{ImageBatchProgress}"/> 句柄上报。</description></item>
    /// </list>
    /// </para>
    /// 取消或出错时不抛异常，而是返回带有取消标记或错误信息的结果。
    /// </summary>
    /// <param name="imageService">项目里统一的图片读写服务 (<see cref="ImageService"/>)。</param>
    /// <param name="sourceImagePath">作为源图的本地路径。</param>
    /// <param name="genOptions">高度 / 法线 / 粗糙度等单图推断参数，不能为 <c>null</c>。</param>
    /// <param name="exportOptions">目标管线、输出目录、材质名、目标格式、备份策略等导出参数。</param>
    /// <param name="progress">按「已处理步骤数 / 总数」上报到 UI 的独立进度句柄；传 <c>null</c> 则只保存不上报。</param>
    /// <param name="ct">用户点了「取消」才会触发的取消源。</param>
    /// <returns>异步任务，结果里包含实际写出的文件清单、备份记录、是否成功及错误信息。</returns>
    public static Task<PbrPipelineExportResult> ExportAsync(
        ImageService imageService,
        string sourceImagePath,
        SingleImagePbrOptions genOptions,
        PbrPipelineExportOptions exportOptions,
        IProgress<ImageBatchProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Arguments are checked before Task.Run, so invalid input throws to the caller directly
        // instead of becoming a failed result like later errors.
        ArgumentNullException.ThrowIfNull(imageService);
        if (string.IsNullOrWhiteSpace(sourceImagePath)) throw new ArgumentException("源图片路径不能为空。", nameof(sourceImagePath));
        ArgumentNullException.ThrowIfNull(genOptions);
        ArgumentNullException.ThrowIfNull(exportOptions);

        return Task.Run(() =>
        {
            // The scope from UseSingleImage is disposed when the lambda returns, including from
            // the catch branches.
            using var _ = ImageParallelism.UseSingleImage();
            ToolBackupService.ToolBackupSession? session = null;
            ToolBackupBatch? batch = null;
            try
            {
                ct.ThrowIfCancellationRequested();

                // The plan is built again here from exportOptions, so file paths and
                // FilesToOverwrite reflect the output folder at the moment the task runs.
                PbrPipelineExportPlan plan = BuildExportPlan(exportOptions);
                // Example: four planned files give total 6; step 1 is loading, step 2 generation,
                // and steps 3..6 the files (i + 3).
                int total = plan.Items.Count + 2; // +1 读原图，+1 生成高度法线等
                // Each step is reported before its work starts, so the report carrying total
                // arrives when the last file begins.
                progress?.Report(new ImageBatchProgress(1, total, "读取原图：" + Path.GetFileName(sourceImagePath)));

                ImageMetadata sourceInfo = imageService.Inspect(sourceImagePath);
                // The estimated peak is checked against 1536 MiB (1,610,612,736 bytes) using the
                // metadata from Inspect, before Load reads the full image.
                ImageMemoryGuard.EnsureWithinBudget(
                    ImageMemoryGuard.EstimateSingleImagePbrPeakBytes(sourceInfo),
                    "单图生成 PBR",
                    Path.GetFileName(sourceImagePath),
                    1536L * 1024 * 1024);
                ImageBuffer source = imageService.Load(sourceImagePath);
                ct.ThrowIfCancellationRequested();
                progress?.Report(new ImageBatchProgress(2, total, "计算高度、法线、AO 与粗糙度"));

                // Generate checks ct itself; a cancellation there surfaces as
                // OperationCanceledException and lands in the cancel branch below.
                SingleImagePbrMapSet set = Generate(source, genOptions, ct);

                // Same Unknown-to-PNG rule as BuildExportPlan, so the specs here get the same
                // formats as the plan's items.
                ImageFileFormat target = exportOptions.TargetFormat == ImageFileFormat.Unknown
                    ? ImageFileFormat.Png
                    : exportOptions.TargetFormat;
                IReadOnlyList<ExportItemSpec> specs = RoleSpecBuilder(exportOptions, target);
                // RoleSpecBuilder adds no role key twice for one pipeline, so ToDictionary meets
                // no duplicate; lookups ignore case.
                var specByRole = specs.ToDictionary(s => s.RoleKey, StringComparer.OrdinalIgnoreCase);

                // 仅在开启覆盖备份、且目标目录里确实已有要被替换的文件时才开启工具箱备份会话。
                if (exportOptions.OverwriteExistingWithBackup && plan.FilesToOverwrite.Count > 0)
                {
                    session = ToolBackupService.BeginSession("single-image-pbr", "单图生成 PBR");
                }

                var results = new List<PbrExportedFileResult>(plan.Items.Count);
                for (int i = 0; i < plan.Items.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    PbrPipelineOutputItemPlan item = plan.Items[i];
                    progress?.Report(new ImageBatchProgress(i + 3, total, Path.GetFileName(item.FilePath)));

                    // A plan item with no matching spec is skipped without a result entry, after
                    // its progress step has already been reported.
                    if (!specByRole.TryGetValue(item.MapRoleKey, out ExportItemSpec? spec)) continue;
                    PbrGeneratedOutputItem buffer = set.BuildOutputItem(spec, exportOptions);

                    // Backup happens per file just before Save, and only when a session exists,
                    // which needs overwrite mode and at least one existing file at planning time.
                    if (session is not null && File.Exists(item.FilePath))
                    {
                        session.BackupIfExists(item.FilePath);
                    }

                    // Format comes from the plan item, while 16-bit preservation comes from the
                    // generated buffer; transparent areas get a black background.
                    var saveOptions = new ImageSaveOptions
                    {
                        Format = item.Format,
                        JpgQuality = 95,
                        TgaUseRle = exportOptions.TgaUseRle,
                        Preserve16Bit = buffer.Preserve16Bit,
                        AlphaBackgroundR = 0,
                        AlphaBackgroundG = 0,
                        AlphaBackgroundB = 0
                    };

                    imageService.Save(buffer.Buffer, item.FilePath, saveOptions);

                    // OutputBytes is 0 if the file cannot be found after Save.
                    long fileSize = File.Exists(item.FilePath) ? new FileInfo(item.FilePath).Length : 0L;
                    results.Add(new PbrExportedFileResult(
                        MapRoleKey: item.MapRoleKey,
                        DisplayName: item.DisplayName,
                        FilePath: item.FilePath,
                        OutputBytes: fileSize,
                        EngineUsageHint: item.EngineUsageHint));
                }

                // With no session opened, session?.Commit() yields null, so BackupBatch is null.
                batch = session?.Commit();
                return new PbrPipelineExportResult(
                    Succeeded: true,
                    Files: results,
                    BackupBatch: batch,
                    WasCancelled: false,
                    ErrorMessage: null);
            }
            catch (OperationCanceledException)
            {
                // Files is empty on cancel even if some files were already saved, and the
                // session is still committed so its batch is returned.
                session?.AbortIfEmpty();
                batch ??= session?.Commit();
                return new PbrPipelineExportResult(
                    Succeeded: false,
                    Files: Array.Empty<PbrExportedFileResult>(),
                    BackupBatch: batch,
                    WasCancelled: true,
                    ErrorMessage: "已取消生成。");
            }
            catch (Exception ex)
            {
                // Any other exception thrown inside the task is returned as ErrorMessage with no
                // files listed; the session is handled the same way as on cancel.
                session?.AbortIfEmpty();
                batch ??= session?.Commit();
                return new PbrPipelineExportResult(
                    Succeeded: false,
                    Files: Array.Empty<PbrExportedFileResult>(),
                    BackupBatch: batch,
                    WasCancelled: false,
                    ErrorMessage: ex.Message);
            }
        });
    }

    /// <summary>
    /// 判定要输出的张数与各自的文件名后缀、导出格式、引擎侧建议；只做计划不落盘，方便 UI 在点「生成」之前先预览，
    /// 也方便调用方把同一份计划传进多次生成。
    /// <para>
    /// 未开启覆盖备份时，遇到已存在或重复的文件名会改用带序号的文件名；
    /// 开启覆盖备份时，会把将被覆盖的已有文件记入 <see cref="PbrPipelineExportPlan.FilesToOverwrite"/>。
    /// </para>
    /// </summary>
    public static PbrPipelineExportPlan BuildExportPlan(PbrPipelineExportOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        PbrPipelinePresetInfo presetInfo = GetPipelinePresetInfo(options.Pipeline);
        // A blank OutputDirectory resolves to the process's current directory at call time; a
        // relative one is made absolute with Path.GetFullPath.
        string dir = string.IsNullOrWhiteSpace(options.OutputDirectory)
            ? Environment.CurrentDirectory
            : Path.GetFullPath(options.OutputDirectory);
        string materialName = SanitizeMaterialName(options.MaterialName);

        // 未指定格式时默认输出 PNG。
        ImageFileFormat format = options.TargetFormat == ImageFileFormat.Unknown
            ? ImageFileFormat.Png
            : options.TargetFormat;

        IReadOnlyList<ExportItemSpec> specs = RoleSpecBuilder(options, format);

        var items = new List<PbrPipelineOutputItemPlan>(specs.Count);
        var existing = new List<string>();
        // Tracks paths already assigned in this plan, case-insensitively, so two items cannot be
        // given the same file.
        var planned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ExportItemSpec spec in specs)
        {
            string ext = ImageFormatHelper.GetDefaultExtension(spec.Format);
            string path = Path.Combine(dir, materialName + spec.Suffix + ext);
            if (!options.OverwriteExistingWithBackup)
            {
                // Without backup, a name that exists on disk or is already planned gets a number.
                // Example: if Wood_Normal.png exists, Wood_Normal_1.png is tried, then _2, up to
                // _9999; if all are taken the loop ends and the first path is kept.
                if (File.Exists(path) || !planned.Add(path))
                {
                    for (int i = 1; i < 10_000; i++)
                    {
                        string alt = Path.Combine(dir, $"{materialName}{spec.Suffix}_{i}{ext}");
                        if (!File.Exists(alt) && planned.Add(alt))
                        {
                            path = alt;
                            break;
                        }
                    }
                }
            }
            else
            {
                // With backup on, the plain name is always used, and existing files are recorded
                // below for overwriting.
                planned.Add(path);
            }

            // FilesToOverwrite, built from this flag, is what ExportAsync checks when deciding
            // whether to open a backup session.
            bool willOverwrite = options.OverwriteExistingWithBackup && File.Exists(path);
            if (willOverwrite) existing.Add(path);

            items.Add(new PbrPipelineOutputItemPlan(
                MapRoleKey: spec.RoleKey,
                DisplayName: spec.DisplayName,
                FilePath: path,
                Format: spec.Format,
                Is16Bit: spec.Is16Bit,
                WillOverwrite: willOverwrite,
                EngineUsageHint: spec.EngineUsageHint));
        }

        // The checklist is taken from the pipeline preset, so the plan carries the same import
        // steps that GetPipelinePresetInfo returns.
        return new PbrPipelineExportPlan(
            Pipeline: options.Pipeline,
            MaterialName: materialName,
            OutputDirectory: dir,
            Items: items,
            FilesToOverwrite: existing,
            EngineImportChecklist: presetInfo.EngineImportChecklist);
    }
}
