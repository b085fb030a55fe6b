/*
 * Parses a Unity shader graph file. The file is a run of top-level JSON objects, and each one is
 * kept as a parsed JsonObject along with its character span in the original text. Parse is the
 * only way to build an instance. It needs the first object to be GraphData, and it indexes every
 * object by m_ObjectId so that the references in m_ActiveTargets, m_ActiveSubTarget and m_Datas
 * can be resolved into GraphTarget records. The query methods walk all objects in file order.
 * AddActiveTarget builds a BuiltIn or URP target modeled on an existing one and returns edited
 * text; the instance itself is never changed, so the result must be parsed again to see the new
 * target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BraroLio.Core.Import.Unity;

/// <summary>
/// <c>.shadergraph</c> 样本解析，以及按现有 Target 的形态为其补建另一条管线的 Target。
/// </summary>
internal sealed class GraphDocument
{
    // 只读取顶层 JSON 对象节点，改写时在原文本上插入与追加；不把整文件反序列化后整体重写，
    // 以保留未知字段与版本号。
    //
    // 顶层切分必须感知字符串：值内的 '}' / ']' 不能计入深度。
    private readonly string _text;
    /// <summary>
    /// Each entry holds a half-open span [Start, End) into _text plus the object parsed from that
    /// slice, in file order. Entry 0 is GraphData, and AddActiveTarget relies on its End to limit
    /// the text it searches.
    /// </summary>
    private readonly List<(int Start, int End, JsonObject Node)> _objects;
    // 顶层对象的 m_ObjectId 反查表。Target 里的 m_Datas 正是靠这张表才能找到 SystemData。
    private readonly Dictionary<string, JsonObject> _byId;

    /// <summary>
    /// <c>m_Type</c> = <c>UnityEditor.ShaderGraph.GraphData</c> 的顶层对象——顶层的第 0 个对象。
    /// </summary>
    public JsonObject Graph { get; }

    /// <summary>
    /// 图里的全部 Target（<c>BuiltInTarget</c> / <c>UniversalTarget</c> / <c>HDTarget</c>），
    /// 已按 <c>m_ActiveTargets</c> 引用解析。
    /// </summary>
    public IReadOnlyList<GraphTarget> ActiveTargets { get; }

    /// <summary>
    /// ORs one flag per resolved target. For example, a URP target plus an HDRP target gives Urp |
    /// Hdrp = 6. Unknown pipelines never reach this point because Targets() drops them.
    /// </summary>
    public TargetPipelines ActiveFlags =>
        ActiveTargets.Aggregate(TargetPipelines.None, static (flags, target) => flags | (
            target.Pipeline switch
            {
                RenderPipelineKind.BuiltIn => TargetPipelines.BuiltIn,
                RenderPipelineKind.Urp => TargetPipelines.Urp,
                RenderPipelineKind.Hdrp => TargetPipelines.Hdrp,
                _ => TargetPipelines.None
            }));

    /// <summary>
    /// The caller must pass a non-empty list whose first node is GraphData; Parse checks this
    /// before calling.
    /// </summary>
    private GraphDocument(string text, List<(int Start, int End, JsonObject Node)> objects)
    {
        _text = text;
        _objects = objects;
        // Objects without a string m_ObjectId are left out of the index. If two objects share an
        // id, the later one in the file replaces the earlier one.
        _byId = new Dictionary<string, JsonObject>(System.StringComparer.Ordinal);
        foreach ((_, _, JsonObject node) in objects)
        {
            string? id = Str(node, "m_ObjectId");
            if (id != null)
            {
                _byId[id] = node;
            }
        }
        // Graph and _byId must both be set before Targets() runs, because it reads m_ActiveTargets
        // from Graph and resolves ids through _byId.
        Graph = objects[0].Node;
        ActiveTargets = Targets();
    }

    /// <summary>解析失败返回 <c>null</c>。</summary>
    public static GraphDocument? Parse(string text)
    {
        // ScanTopLevel returns an empty list both for empty text and for broken brace structure,
        // so this single check rejects both cases.
        List<(int Start, int End)> objects = ScanTopLevel(text);
        if (objects.Count == 0)
        {
            return null;
        }

        var nodes = new List<(int Start, int End, JsonObject Node)>(objects.Count);
        foreach ((int start, int end) in objects)
        {
            try
            {
                // Each span is parsed on its own, with trailing commas allowed. A JsonException in
                // any one object makes the whole document fail, not just that object.
                if (JsonNode.Parse(
                        text.AsSpan(start, end - start).ToString(),
                        documentOptions: new JsonDocumentOptions { AllowTrailingCommas = true })
                    is JsonObject node)
                {
                    nodes.Add((start, end, node));
                }
            }
            catch (JsonException)
            {
                return null;
            }
        }
        // The type is checked only on the first parsed object; later objects may be of any type.
        if (nodes.Count == 0 || Str(nodes[0].Node, "m_Type") != "UnityEditor.ShaderGraph.GraphData")
        {
            return null;
        }
        return new GraphDocument(text, nodes);
    }

    // ---------------------------------------------------------------- 解析

    private static readonly Regex GuidInText = new(
        """guid\W+([0-9a-fA-F]{32})""", RegexOptions.Compiled);

    /// <summary>
    /// 图里 URP / HDRP 专属对象的类型短名（不含 Target 与 Data 对象）。
    /// </summary>
    public IEnumerable<string> PipelineNodeTypes()
    {
        foreach ((_, _, JsonObject node) in _objects)
        {
            // An object with no string m_Type is treated as an empty type and is skipped by the
            // prefix test below.
            var type = Str(node, "m_Type") ?? "";
            // Keeps only types under the Universal or HighDefinition editor namespaces. It then
            // drops any name ending in Target or Data, which removes the target objects and
            // objects such as SystemData.
            if ((!type.StartsWith("UnityEditor.Rendering.Universal.", System.StringComparison.Ordinal)
                    && !type.StartsWith("UnityEditor.Rendering.HighDefinition.", System.StringComparison.Ordinal))
                || type.EndsWith("Target", System.StringComparison.Ordinal)
                || type.EndsWith("Data", System.StringComparison.Ordinal))
            {
                continue;
            }
            // Yields the part after the last dot, so
            // "UnityEditor.Rendering.Universal.ShaderGraph.X" gives "X". Duplicates are not
            // removed.
            yield return type[(type.LastIndexOf('.') + 1)..];
        }
    }

    /// <summary>
    /// 每个 <c>CustomFunctionNode</c> 的函数来源：<c>m_SourceType == 0</c> 时取
    /// <c>m_FunctionSource</c> 里的 32 位 GUID（找不到为空串），否则取 <c>m_FunctionBody</c>。
    /// </summary>
    public IEnumerable<CustomFunctionSource> CustomFunctions()
    {
        foreach ((_, _, JsonObject node) in _objects)
        {
            var type = Str(node, "m_Type");
            if (type != "UnityEditor.ShaderGraph.CustomFunctionNode")
            {
                continue;
            }

            // Only an integer m_SourceType equal to 0 selects the file branch. A missing or
            // non-integer value falls through to the inline-body branch.
            if (node["m_SourceType"] is JsonValue v
                && v.TryGetValue<int>(out int sourceType)
                && sourceType == 0)
            {
                var src = Str(node, "m_FunctionSource") ?? "";
                // Takes the first run of 32 hex digits anywhere in m_FunctionSource and lowercases
                // it. When there is no match, FileGuid is an empty string rather than null, so a
                // non-null FileGuid always marks a file source.
                Match guid = Regex.Match(src, """[0-9a-fA-F]{32}""");
                yield return new CustomFunctionSource(null, guid.Success ? guid.Value.ToLowerInvariant() : "");
            }
            else
            {
                var body = Str(node, "m_FunctionBody") ?? "";
                yield return new CustomFunctionSource(body, null);
            }
        }
    }

    /// <summary>
    /// 整张图里所有 SubGraph 资产的 GUID（去重交给调用方）。
    /// </summary>
    public IEnumerable<string> SubgraphGuids()
    {
        foreach ((_, _, JsonObject node) in _objects)
        {
            if (Str(node, "m_Type") != "UnityEditor.ShaderGraph.SubGraphNode")
            {
                continue;
            }
            // Str only returns a JSON string value, so a node whose m_SerializedSubGraph is
            // missing or is not a string is skipped.
            var text = Str(node, "m_SerializedSubGraph");
            if (text == null)
            {
                continue;
            }
            // GuidInText needs "guid", then one or more non-word characters, then 32 hex digits in
            // capture group 1. That lets a text such as "guid":"<32 hex>" match across the
            // quote-colon-quote. Only the first match in each node is used.
            Match guid = GuidInText.Match(text);
            if (guid is { Success: true })
            {
                yield return guid.Groups[1].Value.ToLowerInvariant();
            }
        }
    }

    // ---------------------------------------------------------- target 重建

    /// <summary>
    /// 为 <paramref name="pipeline"/>（BuiltIn / URP）补建一个与图中现有 Target 同形态的 Target 与 SubTarget：
    /// 引用插到 <c>m_ActiveTargets</c> 开头，两个对象追加到文本末尾。
    /// 管线不受支持、已存在该管线的 Target、找不到可参照的 Target 或 SubTarget 时返回 <c>null</c>。
    /// </summary>
    public string? AddActiveTarget(RenderPipelineKind pipeline)
    {
        // The request is rejected if the pipeline is not BuiltIn or URP, or if the graph already
        // has a target for it. The source target is the first BuiltIn or URP target of the other
        // pipeline, or failing that the first HDRP target. The source's subtarget must also
        // resolve to Lit or Unlit.
        if (pipeline is not (RenderPipelineKind.BuiltIn or RenderPipelineKind.Urp)
            || ActiveTargets.Any(existing => existing.Pipeline == pipeline)
            || (ActiveTargets.FirstOrDefault(candidate => candidate.Pipeline is RenderPipelineKind.BuiltIn or RenderPipelineKind.Urp && candidate.Pipeline != pipeline)
                ?? ActiveTargets.FirstOrDefault(static candidate => candidate.Pipeline == RenderPipelineKind.Hdrp))
               is not { } source
            || SubTargetKind(source) is not { } kind)
        {
            return null;
        }

        // When the source is an HDRP target, its SystemData values are converted into the
        // BuiltIn/URP field set.
        GraphSettings settings = Settings(source);

        // 沿用样本自己的换行符。
        var newline = _text.Contains("\r\n", System.StringComparison.Ordinal) ? "\r\n" : "\n";
        // The "N" format gives 32 lowercase hex digits with no hyphens.
        var targetId = NewObjectId();
        var subId = NewObjectId();

        JsonObject sub;
        JsonObject target;
        if (pipeline == RenderPipelineKind.BuiltIn)
        {
            sub = new JsonObject
            {
                ["m_SGVersion"] = 0,
                ["m_Type"] = kind == SubTargetLighting.Lit ? "UnityEditor.Rendering.BuiltIn.ShaderGraph.BuiltInLitSubTarget" : "UnityEditor.Rendering.BuiltIn.ShaderGraph.BuiltInUnlitSubTarget",
                ["m_ObjectId"] = subId
            };
            // 只有 Lit 有这两个字段；Unlit 没有。
            if (kind == SubTargetLighting.Lit)
            {
                // If the source has no resolved subtarget object, Int receives null and falls back
                // to 1 and 0.
                sub["m_WorkflowMode"] = Int(source.SubTargetObject, "m_WorkflowMode", 1);
                sub["m_NormalDropOffSpace"] = Int(source.SubTargetObject, "m_NormalDropOffSpace", 0);
            }

            target = new JsonObject
            {
                ["m_SGVersion"] = 2,
                ["m_Type"] = "UnityEditor.Rendering.BuiltIn.ShaderGraph.BuiltInTarget",
                ["m_ObjectId"] = targetId,
                ["m_ActiveSubTarget"] = new JsonObject { ["m_Id"] = subId },
                ["m_AllowMaterialOverride"] = settings.AllowMaterialOverride,
                ["m_SurfaceType"] = settings.SurfaceType,
                ["m_ZWriteControl"] = settings.ZWriteControl,
                ["m_ZTestMode"] = settings.ZTestMode,
                ["m_AlphaMode"] = settings.AlphaMode,
                ["m_RenderFace"] = settings.RenderFace,
                ["m_AlphaClip"] = settings.AlphaClip,
                ["m_CustomEditorGUI"] = ""
            };
        }
        else
        {
            sub = new JsonObject
            {
                ["m_SGVersion"] = 0,
                ["m_Type"] = kind == SubTargetLighting.Lit ? "UnityEditor.Rendering.Universal.ShaderGraph.UniversalLitSubTarget" : "UnityEditor.Rendering.Universal.ShaderGraph.UniversalUnlitSubTarget",
                ["m_ObjectId"] = subId
            };
            if (kind == SubTargetLighting.Lit)
            {
                sub["m_WorkflowMode"] = Int(source.SubTargetObject, "m_WorkflowMode", 1);
                sub["m_NormalDropOffSpace"] = Int(source.SubTargetObject, "m_NormalDropOffSpace", 0);
                // URP Lit also gets m_ClearCoat, always set to false rather than copied from the
                // source.
                sub["m_ClearCoat"] = false;
            }

            // Shadow casting and receiving are always set to true and m_SupportVFX to false; none
            // of these are copied from the source.
            target = new JsonObject
            {
                ["m_SGVersion"] = 1,
                ["m_Type"] = "UnityEditor.Rendering.Universal.ShaderGraph.UniversalTarget",
                ["m_ObjectId"] = targetId,
                ["m_ActiveSubTarget"] = new JsonObject { ["m_Id"] = subId },
                ["m_AllowMaterialOverride"] = settings.AllowMaterialOverride,
                ["m_SurfaceType"] = settings.SurfaceType,
                ["m_ZTestMode"] = settings.ZTestMode,
                ["m_ZWriteControl"] = settings.ZWriteControl,
                ["m_AlphaMode"] = settings.AlphaMode,
                ["m_RenderFace"] = settings.RenderFace,
                ["m_AlphaClip"] = settings.AlphaClip,
                ["m_CastShadows"] = true,
                ["m_ReceiveShadows"] = true,
                ["m_CustomEditorGUI"] = "",
                ["m_SupportVFX"] = false
            };
        }

        // 把新 Target 的引用插到 GraphData 的 m_ActiveTargets 数组开头。
        var graphEnd = _objects[0].End;
        // graphText is the prefix of the file up to the end of GraphData. Because it is a prefix,
        // any offset found in it is also valid in _text, and the key search never goes into later
        // objects.
        var graphText = _text[..graphEnd];
        var keyIndex = graphText.LastIndexOf("\"m_ActiveTargets\"", System.StringComparison.Ordinal);
        if (keyIndex < 0)
        {
            return null;
        }
        // The '[' is searched only within graphText, so it belongs to GraphData.
        var open = graphText.IndexOf('[', keyIndex);
        if (open < 0 || open > graphEnd)
        {
            return null;
        }
        // New items are indented 4 spaces deeper than the line holding the key, matching the
        // 4-space nesting that Reindent produces.
        var indent = Indent(graphText, keyIndex);
        var itemIndent = indent + "    ";
        // close is the first ']' after '['. The array counts as empty when only whitespace lies
        // between the two brackets.
        var close = graphText.IndexOf(']', open);
        var isEmpty = graphText[(open + 1)..close].Trim().Length == 0;
        // With a "\n" newline and a 4-space indent, this produces a newline, then "{" at 8 spaces,
        // then the "m_Id" line at 12 spaces, then "}" at 8 spaces.
        var entry = $"{newline}{itemIndent}{{{newline}{itemIndent}    \"m_Id\": \"{targetId}\"{newline}{itemIndent}}}";
        // For an empty array, the whitespace between the brackets is replaced, and the ']' is put
        // on its own line at the key's indent. Otherwise the entry and a comma go right after '[',
        // so the new target becomes the first item and the existing items stay untouched.
        var text = isEmpty
            ? _text[..(open + 1)] + entry + newline + indent + _text[close..]
            : _text[..(open + 1)] + entry + "," + _text[(open + 1)..];

        // Trailing whitespace is trimmed first so that each appended object follows exactly one
        // blank line. The subtarget comes before the target, and the text ends with two newlines.
        var builder = new StringBuilder(text.TrimEnd());
        builder.Append(newline).Append(newline).Append(Reindent(sub, newline));
        builder.Append(newline).Append(newline).Append(Reindent(target, newline));
        builder.Append(newline).Append(newline);
        return builder.ToString();
    }

    // ------------------------------------------------------------ 新节点

    /// <summary>SubTarget 的种类（Lit / Unlit）；不认识的 SubTarget 返回 <c>null</c>。</summary>
    internal static SubTargetLighting? SubTargetKind(GraphTarget target) => target.SubTarget switch
    {
        "UniversalLitSubTarget" or "BuiltInLitSubTarget" or "HDLitSubTarget" => SubTargetLighting.Lit,
        "UniversalUnlitSubTarget" or "BuiltInUnlitSubTarget" or "HDUnlitSubTarget" => SubTargetLighting.Unlit,
        _ => null
    };

    /// <summary>
    /// Target 的材质设置：BuiltIn / URP 直接读 Target 的字段；HDRP 读 <c>m_Datas</c> 引用的 SystemData
    /// （<c>m_BlendMode</c>/<c>m_DoubleSidedMode</c>/<c>m_AlphaTest</c>）并换算。
    /// 找不到时回落默认值。
    /// </summary>
    internal GraphSettings Settings(GraphTarget target)
    {
        // Missing fields fall back to ZTest 4 and RenderFace 2; every other fallback is 0 or
        // false.
        if (target.Pipeline != RenderPipelineKind.Hdrp)
        {
            // BuiltIn / URP 的设置直接存在 Target 上。
            return new GraphSettings(
                Bool(target.Target, "m_AllowMaterialOverride", false),
                Int(target.Target, "m_SurfaceType", 0),
                Int(target.Target, "m_ZWriteControl", 0),
                Int(target.Target, "m_ZTestMode", 4),
                Int(target.Target, "m_AlphaMode", 0),
                Int(target.Target, "m_RenderFace", 2),
                Bool(target.Target, "m_AlphaClip", false)
            );
        }

        // Uses the first m_Datas entry that resolves through _byId and whose type ends in
        // ".SystemData". If there is none, sys stays null and every read below returns its
        // fallback.
        JsonObject? sys = null;
        if (target.Target["m_Datas"] is JsonArray datas)
        {
            foreach (JsonNode? entry in datas)
            {
                if (entry is not JsonObject item || Str(item, "m_Id") is not { } dataId || !_byId.TryGetValue(dataId, out JsonObject? node))
                {
                    continue;
                }

                if ((Str(node, "m_Type") ?? "").EndsWith(".SystemData", System.StringComparison.Ordinal))
                {
                    sys = node;
                    break;
                }
            }
        }
        // For example, m_BlendMode 1 gives AlphaMode 2, 4 gives 1, and any other value, including
        // a missing key, gives 0.
        var alpha = Int(sys, "m_BlendMode", 0) switch
        {
            // m_BlendMode 换算为 AlphaMode 的编号。
            1 => 2,
            4 => 1,
            _ => 0
        };

        // DoubleSidedMode 关闭时 RenderFace 为 2，否则为 0。
        var backFace = Int(sys, "m_DoubleSidedMode", 0) == 0 ? 2 : 0;
        // For HDRP, AllowMaterialOverride is always false and ZWriteControl always 0. Surface type
        // and ZTest are read from SystemData, with ZTest taken from the key m_ZTest rather than
        // m_ZTestMode.
        return new GraphSettings(
            false,
            Int(sys, "m_SurfaceType", 0),
            0,
            Int(sys, "m_ZTest", 4),
            alpha,
            backFace,
            Bool(sys, "m_AlphaTest", false));
    }

    /// <summary>已解析且受支持的 Target（<c>BuiltInTarget</c> / <c>UniversalTarget</c> / <c>HDTarget</c>）。</summary>
    private List<GraphTarget> Targets()
    {
        var list = new List<GraphTarget>();
        // Without the array the list is empty. ActiveFlags is then None, and AddActiveTarget
        // returns null because it has no source target.
        if (Graph["m_ActiveTargets"] is not JsonArray items)
        {
            return list;
        }

        foreach (JsonNode? item in items)
        {
            if (item is not JsonObject map)
            {
                continue;
            }
            if (Str(map, "m_Id") is not { } id || !_byId.TryGetValue(id, out JsonObject? target))
            {
                // 找不到的引用跳过。
                continue;
            }
            var typeName = Str(target, "m_Type") ?? "";
            // The pipeline is decided only by the suffix of m_Type.
            RenderPipelineKind kind = typeName switch
            {
                _ when typeName.EndsWith(".BuiltInTarget", System.StringComparison.Ordinal) => RenderPipelineKind.BuiltIn,
                _ when typeName.EndsWith(".UniversalTarget", System.StringComparison.Ordinal) => RenderPipelineKind.Urp,
                _ when typeName.EndsWith(".HDTarget", System.StringComparison.Ordinal) => RenderPipelineKind.Hdrp,
                _ => RenderPipelineKind.Unknown
            };
            if (kind == RenderPipelineKind.Unknown)
            {
                continue;
            }

            JsonObject? sub = null;
            // If the subtarget reference is missing or does not resolve, sub stays null and the
            // target is still added.
            if (target["m_ActiveSubTarget"] is JsonObject asRef && Str(asRef, "m_Id") is { } sid)
            {
                _byId.TryGetValue(sid, out sub);
            }

            var subName = sub == null ? "" : (Str(sub, "m_Type") ?? "");
            // An unresolved subtarget gives an empty short name, which SubTargetKind maps to null.
            // A type with no dot is kept whole, because LastIndexOf returns -1 and -1 + 1 = 0.
            list.Add(new GraphTarget(kind, subName[(subName.LastIndexOf('.') + 1) ..], target, sub));
        }

        return list;
    }

    // --------------------------------------------------------- 顶层扫描

    private static List<(int Start, int End)> ScanTopLevel(string text)
    {
        // A single pass tracks brace depth and whether the scan is inside a string, and records
        // the span of each object that closes back at depth 0.
        var list = new List<(int, int)>();
        var depth = 0;
        var start = -1;
        var inString = false;
        for (var i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (inString)
            {
                // A backslash skips the next character, so an escaped quote does not end the
                // string.
                if (c == '\\')
                {
                    i++;
                }
                else if (c == '"')
                {
                    inString = false;
                }
                continue;
            }
            switch (c)
            {
                case '"':
                    inString = true;
                    break;
                case '{':
                    // The start is recorded only on the 0-to-1 step, so nested objects do not move
                    // it.
                    if (depth++ == 0)
                    {
                        start = i;
                    }
                    break;
                case '}':
                    // Post-decrement: if depth was already 0, this '}' has no matching '{'.
                    if (depth-- == 0)
                    {
                        // 多出一个 }——这份 JSON 坏了。返回空让调用方整体放弃。
                        return [];
                    }
                    if (depth == 0)
                    {
                        list.Add((start, i + 1));
                    }
                    break;
                default:
                    // Any non-whitespace character between top-level objects, such as a comma or
                    // '[', rejects the whole file.
                    if (depth == 0 && !char.IsWhiteSpace(c))
                    {
                        // 顶层出现非空白字符：整体放弃。
                        return [];
                    }
                    break;
            }
        }
        // An object that is still open at the end of the text also rejects the file.
        if (depth != 0)
        {
            return [];
        }
        return list;
    }

    /// <summary>包含 <paramref name="offset"/> 的那一行的行首缩进（原文切片）。</summary>
    private static string Indent(string text, int offset)
    {
        // On the first line LastIndexOf returns -1, so lineStart is 0. Only spaces and tabs count
        // as indent.
        var lineStart = text.LastIndexOf('\n', offset) + 1;
        var index = lineStart;
        while (index < text.Length && (text[index] is '\t' or ' '))
        {
            index++;
        }
        return text[lineStart..index];
    }

    /// <summary>
    /// Serializes with 2-space indentation, normalizes the line breaks to '\n', doubles each line's
    /// leading spaces, and joins the lines with the file's own newline. For example, a line at
    /// depth 2 goes from 4 to 8 spaces.
    /// </summary>
    private static string Reindent(JsonObject node, string newline)
    {
        var items = node.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true,
            // 与 Unity 一样不转义非 ASCII 文字。
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        }).Replace("\r\n", "\n").Split('\n');
        return string.Join(newline, items.Select(value =>
        {
            // Only leading spaces are counted; System.Text.Json indents with spaces.
            var inset = value.Length - value.TrimStart(' ').Length;
            // System.Text.Json 每层缩进 2 空格，Unity 用 4 空格。
            return new string(' ', inset * 2) + value.TrimStart(' ');
        }));
    }

    // ------------------------------------------------------------ 局部工具

    private static string NewObjectId() => System.Guid.NewGuid().ToString("N");
    /// <summary>键取字符串值；取不到返回 <c>null</c>。</summary>
    internal static string? Str(JsonObject? node, string key) => node?[key] is JsonValue v && v.TryGetValue<string>(out string? value) ? value : null;

    /// <summary>键取值；取不到回退 <paramref name="fallback"/>。</summary>
    private static int Int(JsonObject? node, string key, int fallback) => node?[key] is JsonValue v && v.TryGetValue<int>(out int value) ? value : fallback;
    /// <summary>
    /// A null node, a missing key, or a value that is not a JSON boolean all return the fallback.
    /// </summary>
    private static bool Bool(JsonObject? node, string key, bool fallback) => node?[key] is JsonValue v && v.TryGetValue<bool>(out bool value) ? value : fallback;
}

/// <summary>图里的一个 Target：所属管线、SubTarget 类型短名，以及两者的 JSON 对象。</summary>
internal sealed record GraphTarget(RenderPipelineKind Pipeline, string SubTarget, JsonObject Target, JsonObject? SubTargetObject);

/// <summary>SubTarget 的种类。</summary>
internal enum SubTargetLighting
{
    /// <summary>
    /// Picks which BuiltIn or URP subtarget type AddActiveTarget writes, and whether the workflow
    /// and normal fields are copied.
    /// </summary>
    Lit,
    Unlit
}

/// <summary>自定义函数的来源：内联时是 Body，引用文件时是 FileGuid（找不到 GUID 为空串）。</summary>
internal sealed record CustomFunctionSource(string? Body, string? FileGuid);

/// <summary>图里启用了哪些管线的 Target。</summary>
[Flags]
internal enum TargetPipelines
{
    /// <summary>
    /// The values are distinct bits so that ActiveFlags can OR several pipelines together.
    /// </summary>
    None = 0,
    BuiltIn = 1,
    Urp = 2,
    Hdrp = 4
}
