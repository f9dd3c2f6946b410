/*
 * One column read from the schema: type, size, position, whether it can be masked and why not, and
 * any existing mask.
 */
namespace StingrayDbMasking.Models;

public sealed class ColumnInfo
{
    public string Name { get; init; } = "";
    public string? DataType { get; init; }
    public ColumnCategory Category { get; init; }
    public int? MaxLength { get; init; }
    public bool IsNullable { get; init; }
    public int Ordinal { get; init; }
    public bool IsMaskable { get; init; }
    public string? NotMaskableReason { get; init; }
    public string? ExistingMask { get; init; }
}
