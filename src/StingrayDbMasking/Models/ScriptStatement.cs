namespace StingrayDbMasking.Models;

/// <summary>One statement of a script; ContinueOnError marks one that may fail harmlessly.</summary>
public sealed record ScriptStatement(string Sql, string Description, bool ContinueOnError = false);
