/*
 * Immutable positional record pairing a long range with a unit string.
 */
namespace jalnodor.Configs.Sensor;

/// <summary>
/// Equality compares min, max and unit by value; no bounds check.
/// </summary>
public record MetaInfoDto(long min, long max, string unit);
