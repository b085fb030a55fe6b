namespace BraroLio.Core.Import.Unity;

/// <summary>A material in a package and the shader it names (guid and fileID).</summary>
public sealed record MaterialShaderReference(string MaterialPath, string Guid, long FileId);
