/*
 * Reads Asset Store metadata from a .unitypackage without decompressing it. TryRead checks the
 * 12-byte gzip header and reads the extra field, FindPayload walks its subfields to the "A$" one,
 * and ReadHeaderJson turns that JSON into a record. Any failure along the way yields null.
 */
using System.Text;
using System.Text.Json;

namespace BraroLio.Core.Library;

/// <summary>
/// Asset Store 下載的 <c>.unitypackage</c> 在 gzip 標頭的額外欄位（FEXTRA）裡附有一段 JSON，
/// 記著這個資產在商城的標題、發行商、分類、版本號、Unity 版本與商城 ID。
/// 讀取失敗或沒有標題時一律視為沒有這份資訊（回傳 null）。
/// </summary>
public sealed record AssetStoreInfo(
    string Title,
    string Publisher,
    string Category,
    string Version,
    string UnityVersion,
    string StoreId)
{
    public static AssetStoreInfo? TryRead(string unityPackagePath)
    {
        try
        {
            if (!unityPackagePath.EndsWith(".unitypackage", StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(unityPackagePath))
                return null;

            // FileShare.ReadWrite lets the package be read while another process has it open; only
            // the header and extra field are read.
            using var stream = new FileStream(unityPackagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096);
            var header = new byte[12];
            // A short read is treated as no information rather than retried.
            if (stream.Read(header, 0, header.Length) != header.Length)
                return null;

            // gzip 魔術位元組 1F 8B，且旗標須含 FEXTRA。
            if (header[0] != 0x1f || header[1] != 0x8b || (header[3] & 0x04) == 0)
                return null;
            // Bytes 10 and 11 hold the extra field length little-endian: bytes 0x10, 0x02 give
            // 0x0210, which is 528.
            var extraLength = header[10] | (header[11] << 8);
            // Four bytes or fewer cannot hold a subfield header plus any content.
            if (extraLength <= 4 || extraLength > 65_536)
                return null;

            var extra = new byte[extraLength];
            if (stream.Read(extra, 0, extraLength) != extraLength)
                return null;

            return FindPayload(extra);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>在 gzip FEXTRA 的子欄位中找 ID 為 "A$" 的那一段，把內容當 UTF-8 JSON 解析。</summary>
    internal static AssetStoreInfo? FindPayload(byte[] extra)
    {
        var offset = 0;
        // Each subfield is two ID bytes, a two-byte little-endian length, then that many bytes of
        // data.
        while (offset + 4 <= extra.Length)
        {
            var subLength = extra[offset + 2] | (extra[offset + 3] << 8);
            var valueStart = offset + 4;
            // Comparing against a subtraction stops the walk when a subfield's length would run
            // past the buffer, so a truncated subfield yields null instead of reading beyond the
            // end.
            if (valueStart > extra.Length - subLength)
                return null;

            if (extra[offset] == (byte)'A' && extra[offset + 1] == (byte)'$')
                return ReadHeaderJson(Encoding.UTF8.GetString(extra, valueStart, subLength));

            offset = valueStart + subLength;
        }
        return null;
    }

    internal static AssetStoreInfo? ReadHeaderJson(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // The title is required; when it is missing or blank the whole record is null, while
            // every other field falls back to "".
            var title = Clean(Str(root, "title"));
            if (string.IsNullOrWhiteSpace(title))
                return null;

            return new AssetStoreInfo(
                title,
                Clean(Object(root, "publisher")),
                Clean(Object(root, "category")),
                Clean(Str(root, "version")),
                Clean(Str(root, "unity_version")),
                Clean(Str(root, "id")));
        }
        catch
        {
            return null;
        }
    }

    private static string Str(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    /// <summary>
    /// Publisher and category are JSON objects whose "label" string is used; any other shape gives
    /// "".
    /// </summary>
    private static string Object(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object ? Str(value, "label") : "";

    /// <summary>去掉所有控制字元並修剪前後空白。</summary>
    private static string Clean(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (var ch in value)
            if (!char.IsControl(ch)) builder.Append(ch);
        // Trimming happens after control characters are removed, so whitespace they were hiding
        // behind is trimmed too.
        return builder.ToString().Trim();
    }
}
