namespace DboCertSetup.Core.Models;

/// <summary>Все сертификаты НУЦ Минцифры (корень + два подчинённых).</summary>
public sealed class MincifryPreview
{
    public required IReadOnlyList<MincifryCertPreview> Items { get; init; }

    /// <summary>
    /// An empty list counts as not installed, so All's true on no items never reports success.
    /// </summary>
    public bool AllInstalled
        => Items.Count > 0 && Items.All(i => i.AlreadyInstalled);
}
