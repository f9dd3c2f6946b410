namespace StingrayDbMasking.Models;

public sealed class DataPreview
{
    public string? AsUser { get; init; }
    public List<string> Columns { get; } = [];
    /// <summary>Each row's values, DBNull as null.</summary>
    public List<object?[]> Rows { get; } = [];
}
