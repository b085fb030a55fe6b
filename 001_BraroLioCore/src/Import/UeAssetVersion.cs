namespace BraroLio.Core.Import;

/// <summary>
/// Parses the three version ints at the head of .uasset/.umap files.
/// </summary>
public readonly record struct UeAssetVersion(int Legacy, int Ue4, int Ue5)
{
    /// <summary>
    /// Returns null rather than throwing for short, wrongly tagged or out-of-range headers.
    /// </summary>
    public static UeAssetVersion? Read(ReadOnlySpan<byte> header)
    {
        const uint Magic = 0x9E2A83C1;
        // 24 bytes cover the farthest read, which ends at byte 20.
        if (header.Length < 24 || BitConverter.ToUInt32(header[..4]) != Magic)
        {
            return null;
        }
        int legacy = BitConverter.ToInt32(header.Slice(4, 4));
        // Only legacy values from -1 to -20 are accepted.
        if (legacy >= 0 || legacy < -20)
        {
            return null;
        }
        // At -4 the UE4 version sits at byte 8; otherwise one more int comes first.
        int offset = legacy == -4 ? 8 : 12;
        int ue4 = BitConverter.ToInt32(header.Slice(offset, 4));
        // A UE5 version is read only from -8 down; otherwise it stays 0.
        int ue5 = legacy <= -8 ? BitConverter.ToInt32(header.Slice(offset + 4, 4)) : 0;
        return new UeAssetVersion(legacy, ue4, ue5);
    }

    /// <summary>Unversioned (0,0): the file carries no engine version.</summary>
    public bool Unversioned => Ue4 == 0 && Ue5 == 0;
}
