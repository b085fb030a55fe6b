/*
 * Makes a one-time backup of a detected legacy database at startup and records it in the app
 * settings, so later runs return at once. The method returns null when nothing more is needed and
 * returns the exception message when the backup fails. On failure the flag stays unset, so the
 * next start tries again.
 */
using BraroLio.Core.Data;

namespace BraroLio.App.Services;

public sealed class LegacyDataStartup
{
    private readonly AppSettingsService _settings;

    public LegacyDataStartup(AppSettingsService settings)
    {
        _settings = settings;
    }

    public string? EnsureLegacyBackup()
    {
        if (_settings.Current.LegacyDatabaseBackedUp)
        {
            return null;
        }

        var legacy = LegacyDataService.Detect(AppDataPaths.Root);
        if (!legacy.Exists)
        {
            _settings.Current.LegacyDatabaseBackedUp = true;
            _settings.Save();
            return null;
        }

        try
        {
            var backupFolder = LegacyDataService.BackupDatabase(
                legacy.DatabasePath, AppDataPaths.BackupsDirectory, "legacy-data-before-sqlite-migration");
            _settings.Current.LegacyDatabaseBackedUp = true;
            _settings.Current.LegacyDatabaseBackupPath = backupFolder;
            _settings.Save();
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }
}
