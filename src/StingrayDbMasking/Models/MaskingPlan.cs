namespace StingrayDbMasking.Models;

/// <summary>What to mask: the profile's rules on the schema, for the masked users and not the exempt ones (user names).</summary>
public sealed class MaskingPlan
{
    public required DatabaseSchema Schema { get; init; }
    public required MaskingProfile Profile { get; init; }
    public IReadOnlyList<DatabaseUser> AllUsers { get; init; } = [];
    public IReadOnlyList<string> MaskedUsers { get; init; } = [];
    public IReadOnlyList<string> ExemptUsers { get; init; } = [];
}
