/*
 * Checks for a desktop shortcut, and creates or updates it, returning DesktopShortcutResult.
 */
namespace BraroLio.App.Services;

public interface IDesktopShortcutService
{
    bool ShortcutExists();
    DesktopShortcutResult TryCreateOrUpdate();
}
