/*
 * Extension helpers read a named field from a JsonNode and return a default when the node is null,
 * the field is missing, or it holds the wrong type. NumOrNull, Long and IntOrNull all build on
 * Num.
 */
#nullable enable
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RecDown;

// 读 JsonNode 的一组小工具：缺了的字段给个默认值，别每次都判空
public static class Json
{
    public static string Str(this JsonNode? node, string key, string fallback = "")
        => node?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : fallback;

    public static string? StrOrNull(this JsonNode? node, string key)
        => node?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// Tries double, then long, then int. For example, 5 yields 5.0, while the string "5" falls to
    /// fallback.
    /// </summary>
    public static double Num(this JsonNode? node, string key, double fallback = 0)
    {
        if (node?[key] is not JsonValue v) return fallback;
        if (v.TryGetValue<double>(out var d)) return d;
        if (v.TryGetValue<long>(out var l)) return l;
        if (v.TryGetValue<int>(out var i)) return i;
        return fallback;
    }

    /// <summary>
    /// Null only when the key is absent or not a value. A present string still yields 0 through
    /// Num.
    /// </summary>
    public static double? NumOrNull(this JsonNode? node, string key)
        => node?[key] is JsonValue ? node.Num(key) : null;

    /// <summary>
    /// The cast truncates toward zero, so 2.9 becomes 2, and a missing field gives 0.
    /// </summary>
    public static long Long(this JsonNode? node, string key) => (long)node.Num(key);

    public static int? IntOrNull(this JsonNode? node, string key)
        => node?[key] is JsonValue ? (int)node.Num(key) : null;

    public static bool Bool(this JsonNode? node, string key, bool fallback = false)
        => node?[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : fallback;

    /// <summary>
    /// Missing or non-array fields give an empty sequence, and null elements are skipped.
    /// </summary>
    public static IEnumerable<JsonNode?> Arr(this JsonNode? node, string key)
        => (node?[key] as JsonArray)?.Where(x => x != null) ?? System.Array.Empty<JsonNode?>();
}
