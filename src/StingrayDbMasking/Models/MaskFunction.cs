/*
 * Mask function with its parameters, of which only those its Type uses matter; ToString shows
 * them, so PartialReveal with 0, "XX", 2 gives PartialReveal(0, "XX", 2), while Default and Email
 * show the name only.
 */
namespace StingrayDbMasking.Models;

public sealed class MaskFunction
{
    public MaskFunctionType Type { get; init; }
    public int Prefix { get; init; }
    public string Padding { get; init; } = "";
    public int Suffix { get; init; }
    public decimal RandomStart { get; init; }
    public decimal RandomEnd { get; init; }

    public override string ToString() => Type switch
    {
        MaskFunctionType.PartialReveal => $"{Type}({Prefix}, \"{Padding}\", {Suffix})",
        MaskFunctionType.RandomNumber => $"{Type}({RandomStart}..{RandomEnd})",
        MaskFunctionType.PartialText => $"{Type}(\"{Padding}\")",
        _ => Type.ToString(),
    };
}
