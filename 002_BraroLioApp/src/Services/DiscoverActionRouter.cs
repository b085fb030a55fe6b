/*
 * Turns a quick-entry action key into a display label plus a navigation callback, and separately
 * checks whether a string is an absolute http or https address. Resolve normalizes the key and
 * returns null for blank or unknown keys. Plain keys navigate straight to their page. Some tool
 * keys first fetch their view model from App.Services and call Prepare, then navigate with
 * hierarchy, while the remaining tool keys navigate with hierarchy without any preparation.
 */
using BraroLio.App.ViewModels.Pages;
using BraroLio.App.Views.Pages;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui;

namespace BraroLio.App.Services;

/// <summary>快速入口 actionTarget → 导航。</summary>
public static class DiscoverActionRouter
{
    /// <summary>
    /// Nothing navigates during Resolve; the caller receives the label and a delegate that acts
    /// only when invoked with an INavigationService.
    /// </summary>
    public static (string Label, Action<INavigationService> Navigate)? Resolve(string? actionTarget)
    {
        if (string.IsNullOrWhiteSpace(actionTarget)) return null;
        // Trimming and invariant lowercasing let " Projects " or "PROJECTS" match "projects"; any
        // unlisted key falls through to the discard arm and yields null.
        return actionTarget.Trim().ToLowerInvariant() switch
        {
            "projects" => ("打开工程库", i => i.Navigate(typeof(ProjectsPage))),
            "assets" => ("打开素材库", i => i.Navigate(typeof(AssetLibraryPage))),
            "toolbox" => ("打开工具箱", i => i.Navigate(typeof(ToolboxPage))),
            "error_doctor" => ("打开报错诊断", i => i.Navigate(typeof(ErrorDoctorPage))),
            "settings" => ("打开设置", i => i.Navigate(typeof(SettingsPage))),
            "unity_import" => ("打开 Unity 素材检查", i =>
            {
                // The view model is fetched from the container each time the delegate runs, and
                // Prepare is called before NavigateWithHierarchy so its state is set before the
                // page is shown.
                var vm = App.Services.GetRequiredService<ImportCheckViewModel>();
                vm.Prepare(null, null, null);
                i.NavigateWithHierarchy(typeof(ImportCheckPage));
            }),
            "material_repair" => ("打开材质修复", i =>
            {
                var vm = App.Services.GetRequiredService<MaterialRepairViewModel>();
                vm.Prepare();
                i.NavigateWithHierarchy(typeof(MaterialRepairPage));
            }),
            "pipeline" => ("打开管线切换", i =>
            {
                var vm = App.Services.GetRequiredService<PipelineSwitchViewModel>();
                vm.Prepare();
                i.NavigateWithHierarchy(typeof(PipelineSwitchPage));
            }),
            "cache" => ("打开缓存清理", i =>
            {
                var vm = App.Services.GetRequiredService<CacheCleanupViewModel>();
                vm.Prepare(null);
                i.NavigateWithHierarchy(typeof(CacheCleanupPage));
            }),
            "texture_batch" => ("打开贴图流水线", i =>
            {
                // This entry and the ones after it call no Prepare and only navigate.
                i.NavigateWithHierarchy(typeof(TextureBatchPage));
            }),
            "normal_flip" => ("打开法线处理", i =>
            {
                i.NavigateWithHierarchy(typeof(NormalFlipPage));
            }),
            "pbr_channel" => ("打开 ORD 查看器", i =>
            {
                i.NavigateWithHierarchy(typeof(PbrChannelPage));
            }),
            "single_image_pbr" => ("打开图转 PBR 套图", i =>
            {
                i.NavigateWithHierarchy(typeof(SingleImagePbrPage));
            }),
            "tmp_charset" => ("打开 TMP 字符集裁剪", i =>
            {
                i.NavigateWithHierarchy(typeof(TmpCharsetPage));
            }),
            "icon_generator" => ("打开图标生成", i =>
            {
                i.NavigateWithHierarchy(typeof(IconGeneratorPage));
            }),
            "steam_store_assets" => ("打开 Steam 页面素材", i =>
            {
                i.NavigateWithHierarchy(typeof(SteamStoreAssetsPage));
            }),
            _ => null
        };
    }

    public static bool IsSafeHttpUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        return Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
               && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }
}
