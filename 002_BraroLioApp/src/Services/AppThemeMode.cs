/*
 * Theme choices: dark or light, with Dark as the zero default.
 */
namespace BraroLio.App.Services;

public enum AppThemeMode
{
    Dark,
    Light,
}
