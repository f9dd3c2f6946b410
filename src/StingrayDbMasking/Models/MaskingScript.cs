/*
 * Statements of a built script, the separator printed after each, and warnings for the user.
 */
namespace StingrayDbMasking.Models;

public sealed class MaskingScript
{
    public DatabaseProviderType Provider { get; init; }
    public string BatchSeparator { get; init; } = "";
    public List<ScriptStatement> Statements { get; } = [];
    public List<string> Warnings { get; } = [];
}
