/*
 * Describes a finding's action as three strings: label, kind and target.
 */
namespace NorvoVan.Core;

public sealed record FindingAction(string Label, string Kind, string Target);
