/*
 * A table of the schema, known by schema and name, with its columns.
 */
namespace StingrayDbMasking.Models;

public sealed class TableInfo
{
    public string Schema { get; init; } = "";
    public string Name { get; init; } = "";
    public List<ColumnInfo> Columns { get; init; } = [];
}
