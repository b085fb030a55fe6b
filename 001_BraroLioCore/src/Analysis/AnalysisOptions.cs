/*
 * Settings for one analysis run: cancellation, a low-priority flag, 0-to-1 progress, and optional
 * preview and material collectors that the analyzer fills while it reads a package.
 */
using BraroLio.Core.Library;

namespace BraroLio.Core.Analysis;

/// <summary>一次素材分析的选项：取消、进度，以及顺带收集预览图和材质管线的采集器。</summary>
public sealed class AnalysisOptions
{
    public CancellationToken CancellationToken { get; init; }

    /// <summary>后台入库时为 true：分析线程让出 CPU，界面保持流畅。</summary>
    public bool LowPriority { get; init; }

    /// <summary>0 到 1 的进度。</summary>
    public IProgress<double>? Progress { get; init; }

    public PackagePreviewCollector? Previews { get; init; }

    public AssetPipelineCollector? Pipelines { get; init; }
}
