/*
 * Converts BrandCircuit values to and from the wire strings "aws" and "yc" and returns the
 * opposite circuit; Aws is the default for unknown input.
 */
using System.Runtime.CompilerServices;
using Garvora.Core.Config;


namespace Garvora.Auth.Tokens;

/// <summary>Строковые формы <see cref="BrandCircuit"/>.</summary>
public static class CircuitWire
{
    public const string Aws = "aws";
    public const string Yc = "yc";

    public static string Of(BrandCircuit circuit) => circuit == BrandCircuit.Yc ? Yc : Aws;

    /// <summary>
    /// Trims and ignores case, so " YC " gives Yc, while null or any other text gives Aws.
    /// </summary>
    public static BrandCircuit Parse(string? value)
        => string.Equals(value?.Trim(), Yc, StringComparison.OrdinalIgnoreCase)
            ? BrandCircuit.Yc : BrandCircuit.Aws;

    public static BrandCircuit Other(BrandCircuit circuit) => circuit == BrandCircuit.Aws
        ? BrandCircuit.Yc : BrandCircuit.Aws;
}
