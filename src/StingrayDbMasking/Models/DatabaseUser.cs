/*
 * A database principal, flagged if it is the connection's user or always sees real data.
 */
namespace StingrayDbMasking.Models;

public sealed class DatabaseUser
{
    public string Name { get; init; } = "";
    public string? Login { get; init; }
    public string? Type { get; init; }
    public bool IsConnectionUser { get; init; }
    public bool AlwaysSeesRealData { get; init; }
    public string? Notes { get; init; }
}
