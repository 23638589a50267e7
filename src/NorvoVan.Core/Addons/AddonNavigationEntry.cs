/*
 * Defines an immutable record pairing an id with label and description.
 */
namespace NorvoVan.Core;

/// <summary>
/// Entries with identical field values compare equal.
/// </summary>
public sealed record AddonNavigationEntry(string Id, string Label, string Description);
