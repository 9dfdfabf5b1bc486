/*
 * Immutable record pairing an adapter's Id with its display Label, compared by value.
 */
namespace OpenNetMeter.ViewModels;

public sealed record AdapterChoice(string Id, string Label);
