/*
 * One column to mask with a function; Key, schema.table.column, names the rule in warnings.
 */
namespace StingrayDbMasking.Models;

public sealed class MaskingRule
{
    public string Schema { get; init; } = "";
    public string Table { get; init; } = "";
    public string Column { get; init; } = "";
    public MaskFunction Function { get; init; } = new();
    public string Key => $"{Schema}.{Table}.{Column}";
}
