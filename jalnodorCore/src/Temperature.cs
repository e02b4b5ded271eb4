/*
 * A temperature whose type fixes its unit as degrees Celsius.
 */
namespace jalnodor.Core;

public record Temperature(double InCelsius);
