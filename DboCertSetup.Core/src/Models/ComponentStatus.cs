/*
 * Installer step status held as four required strings; nothing here limits the values of State.
 */
namespace DboCertSetup.Core.Models;

/// <summary>Состояние шага установщика.</summary>
public sealed class ComponentStatus
{
    public required string Id { get; init; }

    public required string Title { get; init; }

    public required string State { get; init; }

    public required string Detail { get; init; }
}
