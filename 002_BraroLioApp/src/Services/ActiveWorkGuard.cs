/*
 * Decides whether background work or a settings-page data operation is running by reading busy
 * flags on view models and services resolved from the app's service provider. GetBusyWorkReason
 * walks those flags in a fixed order and returns the first matching reason text, or null when
 * nothing is busy. The two Ensure methods are the gates callers await. A settings operation is
 * refused while either kind of work runs, a data mutation only while a settings operation runs.
 * Both refuse silently once IsClosing is set, and otherwise show a warning notice before returning
 * false.
 */
using BraroLio.App.ViewModels.Pages;
using BraroLio.App.ViewModels.Toolbox;
using BraroLio.Core.Discover;
using BraroLio.Core.Localization;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Controls;

namespace BraroLio.App.Services;

/// <summary>
/// 「是否有正在进行的任务」判定，供设置页数据操作与数据变更前的拦截共用。
/// </summary>
public static class ActiveWorkGuard
{
    /// <summary>关闭流程已经放行后置 true，此后不再开始新的数据操作。</summary>
    public static bool IsClosing { get; set; }

    /// <summary>
    /// 工具、导入、清理、诊断修复、下载等后台任务是否在进行；
    /// 返回说明原因的提示，空闲时返回 null。
    /// </summary>
    public static string? GetBusyWorkReason()
    {
        // Reservations are checked first. When several things are busy at once, the order of these
        // checks decides which single reason the user sees.
        if (ProjectWorkReservation.ActiveCount > 0)
            return mr.alz.Jq();

        // TryGet yields null for an unavailable service, so every check below treats a missing
        // view model as idle. Copying is tested before the general busy flag so the more specific
        // reason wins.
        var busy = TryGet<ImportCheckViewModel>();
        if (busy?.IsCopying == true)
            return mr.alz.JR();
        if (busy?.IsBusy == true)
            return mr.alz.Jr();
        var listCheck = TryGet<ListCheckViewModel>();
        // The property pattern matches only a non-null view model with either flag true.
        if (listCheck is { IsImporting: true } or { IsRestoring: true })
            return mr.alz.JS();
        if (TryGet<ProjectsViewModel>()?.IsRestoringImport ?? false)
            return mr.alz.Js();
        if (TryGet<CacheCleanupViewModel>()?.IsCleaning ?? false)
            return mr.alz.JT();
        if (TryGet<AssetLibraryViewModel>()?.IsIntaking ?? false)
            return mr.alz.Jt();
        if (TryGet<MaterialRepairViewModel>()?.IsBusy ?? false)
            return mr.alz.JU();
        if (TryGet<PipelineSwitchViewModel>()?.IsBusy ?? false)
            return mr.alz.Ju();
        if (TryGet<ProjectDiagnosisViewModel>()?.IsFixing ?? false)
            return mr.alz.JV();
        if (TryGet<FreePackDownloadService>()?.IsAnyDownloading ?? false)
            return mr.alz.Jv();

        // Entries may be null. Any busy tool step produces the same shared reason.
        IReadOnlyList<ToolStepViewModelBase?> steps =
        [
            TryGet<TextureBatchViewModel>(),
            TryGet<NormalFlipViewModel>(),
            TryGet<PbrChannelViewModel>(),
            TryGet<SingleImagePbrViewModel>(),
            TryGet<TmpCharsetViewModel>(),
            TryGet<IconGeneratorViewModel>(),
            TryGet<SteamStoreAssetsViewModel>(),
        ];
        return steps.Any(step => step?.IsBusy == true) ? mr.alz.JW() : null;
    }

    /// <summary>
    /// 设置页的数据操作（迁移、清除数据、清除备份）是否在进行；
    /// 返回说明原因的提示，空闲时返回 null。
    /// </summary>
    public static string? GetBusySettingsReason()
    {
        var settings = TryGet<SettingsViewModel>();
        if (settings is null) return null;
        if (settings.IsTransferring) return mr.alz.Jw();
        if (settings.IsClearingData) return mr.alz.JX();
        if (settings.IsClearingBackups) return mr.alz.Jx();
        return null;
    }

    /// <summary>
    /// 设置页数据操作之前的拦截。返回 false = 本次不继续。
    /// 设置页或其它任务在进行时，提示当前在做什么。
    /// </summary>
    public static async Task<bool> EnsureCanRunSettingsOperationAsync()
    {
        if (IsClosing)
            return false;

        // The settings reason is tried first, so when both kinds of work are active the settings
        // message is shown.
        var reason = GetBusySettingsReason() ?? GetBusyWorkReason();
        if (reason is null)
            return true;
        // The notice is awaited, so the caller receives false only after the notice call
        // completes.
        await DialogService.ShowNoticeAsync(
            mr.alz.LQ(),
            $"{reason}{mr.alz.Lq()}",
            mr.alz.Lp(),
            InfoBarSeverity.Warning);
        return false;
    }

    /// <summary>
    /// 数据变更之前的拦截。返回 false = 本次不继续。
    /// 只在设置页数据操作进行时挡住，并提示原因。
    /// </summary>
    public static async Task<bool> EnsureCanRunDataMutationAsync()
    {
        if (IsClosing)
            return false;

        // Only settings operations block here; other background work does not stop a data
        // mutation.
        var reason = GetBusySettingsReason();
        if (reason is null)
            return true;
        await DialogService.ShowNoticeAsync(
            mr.alz.Lo(),
            $"{reason}{mr.alz.LP()}",
            mr.alz.Lp(),
            InfoBarSeverity.Warning);
        return false;
    }

    /// <summary>
    /// Any exception thrown while resolving is swallowed and reported as null, which the checks
    /// above read as idle.
    /// </summary>
    private static T? TryGet<T>() where T : class
    {
        try
        {
            return App.Services.GetService<T>();
        }
        catch
        {
            return null;
        }
    }
}
