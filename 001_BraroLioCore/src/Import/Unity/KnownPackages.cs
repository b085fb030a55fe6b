namespace BraroLio.Core.Import.Unity;

/// <summary>
/// A Unity package that package scripts may need: its name, what to call it, the wiki rule for a
/// missing copy, and the namespaces and assembly names by which scripts use it.
/// </summary>
internal sealed record KnownPackage(string PackageName, string DisplayName, string? RuleId, IReadOnlyList<string> Namespaces, IReadOnlyList<string> Assemblies)
{
    /// <summary>Whether the project has this package installed.</summary>
    internal bool IsInstalled(UnityProjectProfile profile) =>
        PackageName == "com.unity.textmeshpro" ? profile.HasTextMeshPro : profile.HasPackage(PackageName);
}

/// <summary>The catalogue of packages that package scripts are checked against.</summary>
internal static class KnownPackages
{
    internal static IReadOnlyList<KnownPackage> All { get; } =
    [
        new("com.unity.inputsystem", "Input System", null, ["UnityEngine.InputSystem"], ["Unity.InputSystem"]),
        new("com.unity.textmeshpro", "TextMesh Pro", null, ["TMPro"], ["Unity.TextMeshPro"]),
        new("com.unity.cinemachine", "Cinemachine", null, ["Cinemachine", "Unity.Cinemachine"], ["Cinemachine", "Unity.Cinemachine"]),
        new("com.unity.render-pipelines.universal", "Universal RP", "U-IMP-02", ["UnityEngine.Rendering.Universal"], ["Unity.RenderPipelines.Universal.Runtime"]),
        new("com.unity.render-pipelines.high-definition", "High Definition RP", "U-IMP-20", ["UnityEngine.Rendering.HighDefinition"], ["Unity.RenderPipelines.HighDefinition.Runtime"]),
        new("com.unity.postprocessing", "Post Processing", "U-IMP-04", ["UnityEngine.Rendering.PostProcessing"], ["Unity.Postprocessing.Runtime"]),
        new("com.unity.ai.navigation", "AI Navigation", null, ["Unity.AI.Navigation"], ["Unity.AI.Navigation"]),
        new("com.unity.timeline", "Timeline", null, ["UnityEngine.Timeline"], ["Unity.Timeline"]),
        new("com.unity.probuilder", "ProBuilder", "U-IMP-23", ["UnityEngine.ProBuilder"], ["Unity.ProBuilder"]),
        new("com.unity.nuget.newtonsoft-json", "Newtonsoft Json", null, ["Newtonsoft.Json"], []),
        new("com.unity.mathematics", "Mathematics", null, ["Unity.Mathematics"], ["Unity.Mathematics"]),
        new("com.unity.burst", "Burst", null, ["Unity.Burst"], ["Unity.Burst"]),
        new("com.unity.addressables", "Addressables", null, ["UnityEngine.AddressableAssets"], ["Unity.Addressables"]),
        new("com.unity.splines", "Splines", null, ["UnityEngine.Splines"], ["Unity.Splines"]),
        new("com.unity.animation.rigging", "Animation Rigging", null, ["UnityEngine.Animations.Rigging"], ["Unity.Animation.Rigging"]),
    ];

    /// <summary>Package files that use <paramref name="package"/>: scripts through a using, assembly definitions through a reference.</summary>
    internal static List<string> FilesUsing(KnownPackage package, UnityPackageScan scan)
    {
        var files = new List<string>();
        foreach (var (name, users) in scan.UsedNamespaces)
        {
            if (package.Namespaces.Any(ns => name == ns || name.StartsWith(ns + ".", StringComparison.Ordinal)))
            {
                files.AddRange(users);
            }
        }

        foreach (var assembly in package.Assemblies)
        {
            if (scan.ReferencedAssemblies.TryGetValue(assembly, out var users))
            {
                files.AddRange(users);
            }
        }

        return files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Whether the package brings the code itself: its scripts declare one of the namespaces.</summary>
    internal static bool IsBundled(KnownPackage package, UnityPackageScan scan) =>
        scan.DeclaredNamespaces.Any(declared => package.Namespaces.Any(ns => declared == ns || declared.StartsWith(ns + ".", StringComparison.Ordinal)));
}

/// <summary>Package version helpers.</summary>
internal static class PackageVersion
{
    /// <summary>The major number of a package version such as "3.1.0" or "2.10.1-pre.2"; 0 when missing or unreadable.</summary>
    internal static int Major(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return 0;
        }

        var digits = version.Trim().TakeWhile(char.IsAsciiDigit).ToArray();
        return digits.Length > 0 && int.TryParse(new string(digits), out var major) ? major : 0;
    }
}
