/*
 * Reads and edits the GOST TLS flag in a Yandex Browser profile's JSON state. Probe parses the
 * text once and finds the enabled node under ssl.tlsgost, or under a top-level tlsgost. From that
 * one node it derives both a tri-state flag and a raw numeric code, and it also builds diagnostic
 * strings about nearby keys. ParseEnabled and ParseRawCode each run a full Probe and keep one
 * field. SetEnabledFlag works on a mutable JsonNode tree instead: it creates any missing objects
 * and writes 1.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DboCertSetup.Core.Policy;

/// <summary>
/// <c>ssl.tlsgost</c> ГОСТ TLS v1.2 для Yandex Browser (JSON-состояние профиля).
/// Самый достоверный признак — число: 1 включён · 0 выключен.
/// </summary>
public static class YandexGostParser
{
    /// <summary>
    /// Runs a full Probe and keeps only the flag, so calling this and ParseRawCode on the same text
    /// parses it twice.
    /// </summary>
    public static bool? ParseEnabled(string text) => Probe(text).Enabled;

    /// <summary>
    /// Malformed JSON is not rethrown; it comes back as a probe with JsonOk false and the parser
    /// message in Error.
    /// </summary>
    public static GostFlagProbe Probe(string text)
    {
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(text);
        }
        catch (JsonException ex)
        {
            return new GostFlagProbe(
                JsonOk: false,
                HasSsl: false,
                HasTlsGost: false,
                Enabled: null,
                RawCode: null,
                HasProvider: null,
                Fields: "",
                SslKeys: "",
                EnabledKind: "нет",
                RootKeyCount: 0,
                InterestingRootKeys: "",
                Related: Array.Empty<string>(),
                Error: ex.Message);
        }

        // The document is disposed on leaving this block, so every value taken from its elements
        // is computed inside it.
        using (doc)
        {
            var root = doc.RootElement;
            JsonElement ssl = default, tlsgost = default;
            // TryGetProperty throws on a non-object element, so each lookup checks ValueKind
            // first; a root array or number just yields no ssl.
            var hasSsl = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("ssl", out ssl);
            var hasTlsGost = hasSsl && ssl.ValueKind == JsonValueKind.Object && ssl.TryGetProperty("tlsgost", out tlsgost);

            string? fields = null;
            bool? hasProvider = null;
            // Fields and has_provider come only from the nested ssl.tlsgost object, never from the
            // top-level fallback FindEnabled accepts. A has_provider that is not a JSON boolean,
            // such as 1, leaves HasProvider null.
            if (hasTlsGost && tlsgost.ValueKind == JsonValueKind.Object)
            {
                fields = string.Join(", ",
                    tlsgost.EnumerateObject().Select(p => p.Name + "=" + FormatValue(p.Value)));
                if (tlsgost.TryGetProperty("has_provider", out var prov))
                {
                    hasProvider = prov.ValueKind switch
                    {
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        _ => null
                    };
                }
            }

            // Enabled and RawCode read the same node and differ only where FlagToBool gives up:
            // enabled 2 yields Enabled false with RawCode 2, and enabled 5 yields Enabled null
            // with RawCode 5.
            JsonElement? enabledNode = FindEnabled(root);
            var enabled = FlagToBool(enabledNode);
            var raw = RawCode(enabledNode);
            var sslKeys = hasSsl && ssl.ValueKind == JsonValueKind.Object
                ? string.Join(", ", ssl.EnumerateObject().Select(p => p.Name))
                : "";
            // The JSON kind of the enabled node, such as Number, or the same placeholder the
            // failure probe uses when no node exists.
            var enabledKind = enabledNode?.ValueKind.ToString() ?? "нет";
            var rootKeyCount = root.ValueKind == JsonValueKind.Object
                ? root.EnumerateObject().Count()
                : 0;
            var interesting = root.ValueKind == JsonValueKind.Object
                ? string.Join(", ", root.EnumerateObject()
                    .Where(p => LooksInteresting(p.Name))
                    .Select(p => p.Name))
                : "";

            return new GostFlagProbe(
                JsonOk: true,
                HasSsl: hasSsl,
                HasTlsGost: hasTlsGost,
                Enabled: enabled,
                RawCode: raw,
                HasProvider: hasProvider,
                Fields: fields ?? "",
                SslKeys: sslKeys,
                EnabledKind: enabledKind,
                RootKeyCount: rootKeyCount,
                InterestingRootKeys: interesting,
                Related: FindRelatedHints(root),
                Error: null);
        }
    }

    public static long? ParseRawCode(string text) => Probe(text).RawCode;

    /// <summary>
    /// Edits the tree in place. It creates ssl and ssl.tlsgost when they are absent, and replaces
    /// either one if it is not an object; other keys inside tlsgost are kept. A non-object root is
    /// left untouched, with no signal to the caller.
    /// </summary>
    public static void SetEnabledFlag(JsonNode root)
    {
        if (root is not JsonObject obj)
        {
            return;
        }

        if (obj["ssl"] is not JsonObject ssl)
        {
            ssl = new JsonObject();
            obj["ssl"] = ssl;
        }

        if (ssl["tlsgost"] is not JsonObject tlsgost)
        {
            tlsgost = new JsonObject();
            ssl["tlsgost"] = tlsgost;
        }

        // Writes 1, which both FlagToBool and RawCode read as enabled.
        tlsgost["enabled"] = 1;
    }

    /// <summary>
    /// Prefers ssl.tlsgost.enabled and falls back to a top-level tlsgost.enabled only when the
    /// nested path is missing at some level. A JSON null is still returned here, and it maps to
    /// null in both FlagToBool and RawCode.
    /// </summary>
    private static JsonElement? FindEnabled(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (root.TryGetProperty("ssl", out var ssl) && ssl.ValueKind == JsonValueKind.Object
            && ssl.TryGetProperty("tlsgost", out var nested) && nested.ValueKind == JsonValueKind.Object
            && nested.TryGetProperty("enabled", out var node))
        {
            return node;
        }

        if (root.TryGetProperty("tlsgost", out var legacy) && legacy.ValueKind == JsonValueKind.Object
            && legacy.TryGetProperty("enabled", out var node2))
        {
            return node2;
        }

        return null;
    }

    private static bool? FlagToBool(JsonElement? node)
    {
        if (node is null)
        {
            return null;
        }

        var el = node.Value;
        switch (el.ValueKind)
        {
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            case JsonValueKind.Number when el.TryGetInt64(out var n):
                // Only 1 means on; 0 and 2 both mean off, and any other integer stays unknown. A
                // fractional number or one outside Int64 fails the guard and ends in the default
                // null.
                return n switch
                {
                    1 => true,
                    0 or 2 => false,
                    _ => null
                };
            // Matching is exact, so "TRUE" or " 1" give null.
            case JsonValueKind.String:
                return el.GetString() switch
                {
                    "true" or "True" or "1" => true,
                    "false" or "False" or "0" or "2" => false,
                    _ => null
                };
            default:
                return null;
        }
    }

    /// <summary>
    /// Keeps any integer and turns booleans into 1 and 0, exposing codes that FlagToBool leaves
    /// unknown.
    /// </summary>
    private static long? RawCode(JsonElement? node)
    {
        if (node is null)
        {
            return null;
        }

        var el = node.Value;
        switch (el.ValueKind)
        {
            case JsonValueKind.Number when el.TryGetInt64(out var n):
                return n;
            case JsonValueKind.True:
                return 1;
            case JsonValueKind.False:
                return 0;
            // long.TryParse accepts surrounding whitespace, so " 2" yields 2 here while FlagToBool
            // returns null for it.
            case JsonValueKind.String
                when long.TryParse(el.GetString(), out var n):
                return n;
            default:
                return null;
        }
    }

    /// <summary>
    /// Collects up to 20 path=value entries for GOST-looking keys, depth first in document order.
    /// </summary>
    private static IReadOnlyList<string> FindRelatedHints(JsonElement root)
    {
        var acc = new List<string>();
        Walk(root, "", acc, max: 20);
        return acc;
    }

    /// <summary>
    /// Recurses only through objects, so GOST keys inside array items are never found. The shared
    /// list is also the stop signal: each return compares acc.Count with max, which unwinds the
    /// whole recursion once the cap is reached.
    /// </summary>
    private static void Walk(JsonElement element, string prefix, List<string> acc, int max)
    {
        if (acc.Count >= max)
        {
            return;
        }

        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var prop in element.EnumerateObject())
                {
                    // Dotted path from the root, for example ssl.tlsgost.enabled; an empty prefix
                    // avoids a leading dot.
                    var path = string.IsNullOrEmpty(prefix) ? prop.Name : prefix + "." + prop.Name;
                    // A matching key is recorded and then still walked, so a tlsgost object and a
                    // gost-named key inside it both appear.
                    if (LooksGost(prop.Name))
                    {
                        acc.Add(path + "=" + FormatValue(prop.Value));
                        if (acc.Count >= max)
                        {
                            return;
                        }
                    }

                    Walk(prop.Value, path, acc, max);
                    if (acc.Count >= max)
                    {
                        return;
                    }
                }

                break;
            // Here prefix is the array's own path, so an array is listed by its length whenever
            // any part of that path looks GOST-related.
            case JsonValueKind.Array when LooksGost(prefix):
                acc.Add($"{prefix}=[{element.GetArrayLength()}]");
                break;
        }
    }

    private static bool LooksInteresting(string name)
        => LooksGost(name)
           || name.Contains("ssl", StringComparison.OrdinalIgnoreCase)
           || name.Contains("yandex", StringComparison.OrdinalIgnoreCase)
           || name.Contains("browser", StringComparison.OrdinalIgnoreCase)
           || name.Contains("network", StringComparison.OrdinalIgnoreCase)
           || name.Contains("policy", StringComparison.OrdinalIgnoreCase)
           || name.Contains("profile", StringComparison.OrdinalIgnoreCase);

    private static bool LooksGost(string name)
        => name.Contains("gost", StringComparison.OrdinalIgnoreCase)
           || name.Contains("cryptopro", StringComparison.OrdinalIgnoreCase)
           || name.Contains("crypto_pro", StringComparison.OrdinalIgnoreCase)
           || name.Contains("tlsgost", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Produces a one-line rendering: strings are cut at 80 characters, arrays show only their
    /// length, and objects expand one level through FormatObject.
    /// </summary>
    private static string FormatValue(JsonElement value)
        => value.ValueKind switch
        {
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Null => "null",
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.String => Truncate(value.GetString() ?? ""),
            JsonValueKind.Array => $"[{value.GetArrayLength()}]",
            JsonValueKind.Object => FormatObject(value),
            _ => value.ValueKind.ToString()
        };

    /// <summary>
    /// Shows at most 12 properties, each through FormatLeaf, so nested objects collapse to {…} and
    /// the output never recurses.
    /// </summary>
    private static string FormatObject(JsonElement value)
    {
        var parts = new List<string>();
        foreach (var prop in value.EnumerateObject())
        {
            parts.Add(prop.Name + "=" + FormatLeaf(prop.Value));
            if (parts.Count >= 12)
            {
                break;
            }
        }

        return "{" + string.Join(", ", parts) + "}";
    }

    private static string FormatLeaf(JsonElement value)
        => value.ValueKind switch
        {
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Null => "null",
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.String => Truncate(value.GetString() ?? ""),
            JsonValueKind.Array => $"[{value.GetArrayLength()}]",
            JsonValueKind.Object => "{…}",
            _ => value.ValueKind.ToString()
        };

    /// <summary>
    /// A 100-character string becomes its first 80 characters plus an ellipsis; a string of exactly
    /// 80 is kept whole.
    /// </summary>
    private static string Truncate(string text)
        => text.Length > 80 ? text[..80] + "…" : text;
}

/// <summary>Разбор файла <c>Local State</c>.</summary>
public sealed record GostFlagProbe(
    bool JsonOk,
    bool HasSsl,
    bool HasTlsGost,
    bool? Enabled,
    long? RawCode,
    bool? HasProvider,
    string Fields,
    string SslKeys,
    string EnabledKind,
    int RootKeyCount,
    string InterestingRootKeys,
    IReadOnlyList<string> Related,
    string? Error);
