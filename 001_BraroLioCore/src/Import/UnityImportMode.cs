namespace BraroLio.Core.Import;

/// <summary>怎么把素材包交给 Unity。</summary>
public enum UnityImportMode
{
    /// <summary>项目已经在 Unity 里开着：把包交给它，Unity 弹出导入窗口。</summary>
    HandToOpenEditor,

    /// <summary>用 -projectPath … -importPackage … 启动编辑器，直接导入。</summary>
    OpenProjectAndImport,
}
