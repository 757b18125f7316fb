/*
 * Merges container listings that refer to the same container under different ids, and masks
 * container names for display. Ids are '|'-separated, and the third field is taken as the
 * container name. UniqueByContainerName keys on that name and prefers an entry whose
 * MatchesPublicKey is set. Masking keeps only the last four characters of a name.
 */
using DboCertSetup.Core.Models;

namespace DboCertSetup.Core.Policy;

public static class ContainerDedup
{
    public static string ContainerNameFromId(string id)
    {
        // The split is capped at four pieces, so the fourth field may itself contain '|'. Example:
        // "S|X|cont|1" yields "cont"; an id with fewer than three fields, or with an empty third
        // field, is used whole.
        var parts = id.Split('|', 4);
        return parts.Length >= 3 && parts[2].Length > 0 ? parts[2] : id;
    }

    public static IReadOnlyList<ContainerInfo> UniqueByContainerName(IEnumerable<ContainerInfo> list)
    {
        var result = new List<ContainerInfo>();
        foreach (var x in list)
        {
            var name = ContainerNameFromId(x.Id);
            // Names are compared ordinally. The first entry seen for a name stays unless a later
            // one matches the public key and the kept one does not.
            var existing = result.FindIndex(e => ContainerNameFromId(e.Id) == name);
            if (existing >= 0)
            {
                if (x.MatchesPublicKey && !result[existing].MatchesPublicKey)
                    result[existing] = x;
                continue;
            }

            result.Add(x);
        }

        // Containers that match the key are listed first, then the rest follow by Label in ordinal
        // order.
        return result
            .OrderByDescending(x => x.MatchesPublicKey)
            .ThenBy(x => x.Label, StringComparer.Ordinal)
            .ToList();
    }

    public static string MaskContainer(string name)
    {
        // Takes the last four characters; a shorter name is shown whole. For example, "abcdef"
        // becomes "···cdef".
        var tail = new string(name.Reverse().Take(4).Reverse().ToArray());
        return string.IsNullOrEmpty(tail) ? "Контейнер КриптоПро" : "Контейнер КриптоПро ···" + tail;
    }

    public static string MaskContainerId(string id)
    {
        var parts = id.Split('|', 4);
        var store = parts.Length > 0 ? parts[0] : "?";
        var name = parts.Length > 2 ? parts[2] : "";
        var tail = new string(name.Reverse().Take(4).Reverse().ToArray());
        // Example: "HD|x|container123|1" becomes "HD|CSP|···r123|1". The second field is always
        // replaced by CSP, and a missing fourth field shows as 0.
        return $"{store}|CSP|···{tail}|{(parts.Length > 3 ? parts[3] : "0")}";
    }
}
