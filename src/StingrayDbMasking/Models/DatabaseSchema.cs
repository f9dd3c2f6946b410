/*
 * Holds a database's provider, name, version, tables and extra properties, and finds a column by
 * schema, table and column name, matching each name without regard to case.
 */
namespace StingrayDbMasking.Models;

public sealed class DatabaseSchema
{
    public DatabaseProviderType Provider { get; init; }
    public string DatabaseName { get; init; } = "";
    public string? ServerVersion { get; init; }
    public List<TableInfo> Tables { get; init; } = [];
    public Dictionary<string, string> Properties { get; } = [];

    /// <summary>The column, or null; names are compared case-insensitively, as SQL Server does by default.</summary>
    public ColumnInfo? FindColumn(string schema, string table, string column) =>
        Tables.FirstOrDefault(t => Same(t.Schema, schema) && Same(t.Name, table))?.Columns.FirstOrDefault(c => Same(c.Name, column));

    /// <summary>
    /// Ordinal ignore-case comparison, so the current culture never changes which names match.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
