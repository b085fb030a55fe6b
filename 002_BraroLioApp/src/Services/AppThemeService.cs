using System.Windows;
using BraroLio.App.Controls;
using Wpf.Ui.Appearance;

namespace BraroLio.App.Services;

/// <summary>深色/浅色主题：启动时套用保存的主题，切换时保存并通知。</summary>
public sealed class AppThemeService
{
    private readonly AppSettingsService _settings;

    public AppThemeService(AppSettingsService settings)
    {
        _settings = settings;
    }

    public AppThemeMode Current => _settings.Current.Theme;

    public event EventHandler<AppThemeMode>? ThemeChanged;

    public void ApplySavedTheme() => Apply(Current);

    public void SetTheme(AppThemeMode mode)
    {
        if (mode == Current) return;
        _settings.Current.Theme = mode;
        _settings.Save();
        Apply(mode);
        ThemeChanged?.Invoke(this, mode);
    }

    private static void Apply(AppThemeMode mode)
    {
        var dark = mode == AppThemeMode.Dark;
        ApplicationThemeManager.Apply(dark ? ApplicationTheme.Dark : ApplicationTheme.Light);
        PipelineTag.ApplyTheme(Application.Current.Resources, dark);
    }
}
