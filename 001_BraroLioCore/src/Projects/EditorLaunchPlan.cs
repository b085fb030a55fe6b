/*
 * Describes why a project's editor cannot be opened, with user-facing text and fix steps, and a
 * launch plan that holds either an executable with arguments or such a problem. Plans are built
 * only through Ready or Failed, and callers check CanLaunch before starting anything.
 */
namespace BraroLio.Core.Projects;

public sealed record EditorProblem(string WhatHappened, string Why, IReadOnlyList<string> Steps, string? Alternative = null, string? Brief = null)
{
    public string ShortText => !string.IsNullOrWhiteSpace(Brief) ? Brief : WhatHappened;

    public string HowToFix
    {
        get
        {
            // A single step gets only a closing full stop, while several are numbered and joined,
            // so two steps a and b become "1. a。2. b。".
            var text = Steps.Count == 1 ? Steps[0] + "。" : string.Join("", Steps.Select((s, i) => $"{i + 1}. {s}。"));
            if (!string.IsNullOrWhiteSpace(Alternative)) text += Alternative;
            // Corner brackets in the steps and alternative come out as curly quotes.
            return text.Replace('「', '“').Replace('」', '”');
        }
    }

    public bool OffersNewLocation { get; init; }

    /// <summary>
    /// Sets OffersNewLocation, and Brief supplies the shorter ShortText.
    /// </summary>
    public static EditorProblem FolderMissing(string path) => new(
        "找不到这个项目的文件夹",
        $"“{path}”不存在了：项目可能被移动、改名或删除，也可能放在一个现在没插上的移动硬盘里。",
        ["放在移动硬盘里的，插上硬盘后点「重新检查」", "挪了位置、改了名字的，点「选择新位置」"],
        "不记得挪到哪了，点「在文件夹里找回」，选一个大概的位置（例如整个 D 盘），会按项目名字去找。接上后备注、待办和最近导入都还在。", Brief: "找不到项目文件夹")
    { OffersNewLocation = true };
}

public sealed class EditorLaunchPlan
{
    /// <summary>
    /// A private constructor leaves Ready and Failed as the only ways to build a plan.
    /// </summary>
    private EditorLaunchPlan()
    {
    }

    public string? ExecutablePath { get; private init; }
    public IReadOnlyList<string> Arguments { get; private init; } = Array.Empty<string>();
    public string EditorLabel { get; private init; } = "";
    public EditorProblem? Problem { get; private init; }
    /// <summary>
    /// A Failed plan never sets ExecutablePath, so it cannot launch.
    /// </summary>
    public bool CanLaunch => Problem is null && ExecutablePath is not null;

    public static EditorLaunchPlan Ready(string executablePath, IReadOnlyList<string> arguments, string label) =>
        new() { ExecutablePath = executablePath, Arguments = arguments, EditorLabel = label };

    public static EditorLaunchPlan Failed(string label, EditorProblem problem) =>
        new() { EditorLabel = label, Problem = problem };
}
