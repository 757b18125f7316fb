/*
 * Builds read-only rows that the wizard's templates bind to. StepItem turns two flags into a
 * single state key. CheckItem maps a ComponentStatus state to an icon and keeps the state as its
 * kind. MincifryRow copies a certificate preview and derives its label and badge from it.
 */
using DboCertSetup.Core.Models;

namespace DboCertSetup.App.ViewModels;

/// <summary>Строка шага в туре: № + заголовок + состояние (done / current / idle).</summary>
public sealed class StepItem
{
    public int    Number    { get; init; }
    public required string Title { get; init; }
    public bool   IsDone    { get; init; }
    /// <summary>
    /// IsCurrent takes priority over IsDone in State, so a step with both flags set reports
    /// "current".
    /// </summary>
    public bool   IsCurrent { get; init; }

    /// <summary>Привязка для шаблона: <c>current</c> | <c>done</c> | <c>idle</c>.</summary>
    public string State => IsCurrent ? "current" : IsDone ? "done" : "idle";
}

/// <summary>Строка на экране проверки компонентов (зелёный ✓ / жёлтый ! / красный ×).</summary>
public sealed class CheckItem
{
    public required string Icon   { get; init; }   // ✓ / ! / × / …
    public required string Kind   { get; init; }   // ok | warn | error | info
    public required string Title  { get; init; }
    public required string Detail { get; init; }

    /// <summary>
    /// Any state other than ok, warn or error gets the "…" icon, but Kind still keeps the raw state
    /// string unchanged.
    /// </summary>
    public static CheckItem From(ComponentStatus item) => new()
    {
        Icon   = item.State switch { "ok" => "✓", "warn" => "!", "error" => "×", _ => "…" },
        Kind   = item.State,
        Title  = item.Title,
        Detail = item.Detail
    };
}

/// <summary>Бейдж сертификата Минцифры для экрана установки корневых сертификатов.</summary>
public sealed class MincifryRow
{
    public MincifryRow(MincifryCertPreview item)
    {
        Title            = item.Title;
        // A null or empty PresentIn leaves the bare store label; otherwise both parts are joined
        // with " · ".
        StoreLabel       = string.IsNullOrEmpty(item.PresentIn)
            ? item.StoreLabel
            : item.StoreLabel + " · " + item.PresentIn;
        AlreadyInstalled = item.AlreadyInstalled;
        // Both the badge text and its kind follow AlreadyInstalled: installed gives "ok",
        // otherwise "info".
        Badge            = item.AlreadyInstalled ? "✓  Уже установлен" : "Будет установлен";
        BadgeKind        = item.AlreadyInstalled ? "ok" : "info";
        Cert             = item.Cert;
    }

    public string   Title            { get; }
    public string   StoreLabel       { get; }
    public bool     AlreadyInstalled { get; }
    public string   Badge            { get; }
    public string   BadgeKind        { get; }
    public CertView Cert             { get; }
}
