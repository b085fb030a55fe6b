/*
 * Finds candidate asset packages on local disk. Default assembles the search folders from the
 * ASSETSTORE_CACHE_PATH variable, the Unity folder under roaming AppData and vault cache folders
 * from SharedCacheLocator. FindPackages walks those folders in order, Unity folders first. It
 * returns .unitypackage files and vault entry directories as normalized paths, without duplicates
 * and in the order they were first found.
 */
using System.Text.RegularExpressions;

using BraroLio.Core.Cleanup;

namespace BraroLio.Core.Library;

/// <summary> 本地素材候选源配置。 </summary>
public sealed class LocalAssetDiscoveryOptions
{
	/// <summary> Unity Asset Store 客户端下载目录，其中含 <c>*.unitypackage</c>。 </summary>
	public IReadOnlyList<string> UnityAssetStoreFolders { get; init; } = [];

	/// <summary> Epic Launcher Vault 缓存目录，其下各 <c>&lt;素材&gt;V&lt;n&gt;</c> 条目目录含 <c>data/</c>。 </summary>
	public IReadOnlyList<string> EpicVaultFolders { get; init; } = [];

	/// <summary> 按默认位置构建配置：环境变量 / 标准路径 + 共享缓存目录。 </summary>
	public static LocalAssetDiscoveryOptions Default()
	{
		var unity = new List<string>();
		var envPath = Environment.GetEnvironmentVariable("ASSETSTORE_CACHE_PATH");
		if (!string.IsNullOrWhiteSpace(envPath))
		{
			unity.Add(envPath);
			unity.Add(Path.Combine(envPath, "Asset Store-5.x"));
		}

		unity.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Unity", "Asset Store-5.x"));

		IReadOnlyList<string> epic;
		try
		{
			epic = SharedCacheLocator.FindVaultCacheFolders(SharedCacheOptions.Default());
		}
		catch
		{
			// 共享缓存位置读取只是候选源扩充；读取失败不影响默认目录搜索
			epic = [];
		}

		return new LocalAssetDiscoveryOptions { UnityAssetStoreFolders = unity, EpicVaultFolders = epic };
	}
}

/// <summary>
/// 本地素材候选枚举（只读）。
/// Unity Asset Store 缓存目录 + Epic Launcher Vault 条目目录 → 统一素材候选清单。
/// </summary>
public static class LocalAssetDiscovery
{
	/// <summary>
	/// Matches directory names ending in V plus digits, such as "LanternV2"; neither "Lantern" nor
	/// "LanternV2x" matches.
	/// </summary>
	private static readonly Regex VaultEntryName = new(@"V\d+$", RegexOptions.CultureInvariant);

	/// <summary> 枚举候选素材包路径（规范化并去重）。 </summary>
	public static List<string> FindPackages(LocalAssetDiscoveryOptions options, CancellationToken cancellationToken = default)
	{
		var found = new List<string>();
		// One set covers both sources, comparing normalized paths without case, so a package
		// reached through two folders is listed once.
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		foreach (var folder in options.UnityAssetStoreFolders.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
		{
			try
			{
				// Searches at most four levels below each folder and silently skips unreadable
				// subfolders.
				var opts = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true, MaxRecursionDepth = 4 };
				foreach (var file in Directory.EnumerateFiles(folder, "*.unitypackage", opts))
				{
					cancellationToken.ThrowIfCancellationRequested();

					if (seen.Add(AssetIntakeService.NormalizePath(file)))
					{
						found.Add(AssetIntakeService.NormalizePath(file));
					}
				}
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch
			{
				// 候选枚举是发现素材而非保证完整；个别目录读取失败不阻断其余目录
			}
		}

		foreach (var folder in options.EpicVaultFolders.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
		{
			try
			{
				foreach (var dir in Directory.EnumerateDirectories(folder))
				{
					cancellationToken.ThrowIfCancellationRequested();

					var name = Path.GetFileName(dir);
					// A vault entry counts only if its name matches and it holds a data subfolder;
					// the seen check comes last, so only qualifying paths are recorded.
					if (VaultEntryName.IsMatch(name) && Directory.Exists(Path.Combine(dir, "data")) && seen.Add(AssetIntakeService.NormalizePath(dir)))
					{
						found.Add(AssetIntakeService.NormalizePath(dir));
					}
				}
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch
			{
				// 候选枚举是发现素材而非保证完整；个别目录读取失败不阻断其余目录
			}
		}

		return found;
	}
}
