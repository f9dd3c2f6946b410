/*
 * The masking rules to apply, and whether they cover selected or all columns.
 */
namespace StingrayDbMasking.Models;

public sealed class MaskingProfile
{
    public MaskingScope Scope { get; init; }
    public List<MaskingRule> Rules { get; init; } = [];
}
