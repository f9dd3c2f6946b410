/*
 * Base for a masking provider for one kind of database: subclasses read schema and users, build
 * apply and remove scripts and preview data, helped by the protected static methods here, which
 * open connections on demand, run plain SQL, read nullable values, categorize type names, filter a
 * plan's rules against its schema and read previews.
 */
using System.Data;
using System.Data.Common;
using StingrayDbMasking.Models;

namespace StingrayDbMasking.Providers;

/// <summary>Masking for one kind of database.</summary>
public abstract class MaskingProviderBase
{
    public abstract DatabaseProviderType Type { get; }
    public abstract string DisplayName { get; }
    public abstract string MaskingTechnology { get; }
    public abstract string Requirements { get; }
    public virtual bool SupportsTransactionalScripts => false;
    public virtual bool SupportsImpersonatedPreview => false;

    public abstract DbConnection CreateConnection(string connectionString);
    public abstract Task<DatabaseSchema> GetSchemaAsync(DbConnection connection, CancellationToken ct = default);
    public abstract Task<IReadOnlyList<DatabaseUser>> GetUsersAsync(DbConnection connection, CancellationToken ct = default);
    public abstract MaskingScript BuildApplyScript(MaskingPlan plan);
    public abstract MaskingScript BuildRemoveScript(MaskingPlan plan);
    public abstract Task<DataPreview> PreviewDataAsync(DbConnection connection, MaskingPlan plan, TableInfo table, string? asUser, int maxRows, CancellationToken ct = default);

    protected static async Task EnsureOpenAsync(DbConnection connection, CancellationToken ct)
    {
        // Opens only when not already open, so a caller may pass a fresh or an open connection;
        // nothing here closes it, which stays with the caller.
        if (connection.State != ConnectionState.Open) await connection.OpenAsync(ct);
    }

    /// <summary>Runs the SQL as given and maps each row.</summary>
    protected static async Task<List<T>> QueryAsync<T>(DbConnection connection, string sql, Func<DbDataReader, T> map, CancellationToken ct)
    {
        await EnsureOpenAsync(connection, ct);
        await using var command = connection.CreateCommand();
        // The SQL runs as given with no parameters, so any value in it must already be quoted, as
        // SqlString does.
        command.CommandText = sql;
        await using var reader = await command.ExecuteReaderAsync(ct);
        var rows = new List<T>();
        while (await reader.ReadAsync(ct)) rows.Add(map(reader));
        return rows;
    }

    protected static string? GetString(DbDataReader r, int ordinal) => r.IsDBNull(ordinal) ? null : r.GetString(ordinal);
    /// <summary>
    /// Convert.ToInt32 also reads smallint or bigint, though a bigint beyond the int range throws
    /// OverflowException.
    /// </summary>
    protected static int? GetInt(DbDataReader r, int ordinal) => r.IsDBNull(ordinal) ? null : Convert.ToInt32(r.GetValue(ordinal));
    /// <summary>
    /// DBNull gives false, not null.
    /// </summary>
    protected static bool GetBool(DbDataReader r, int ordinal) => !r.IsDBNull(ordinal) && Convert.ToBoolean(r.GetValue(ordinal));

    /// <summary>
    /// Exact, case-sensitive match: "NVARCHAR", "bit" or "datetime" all give Other.
    /// </summary>
    protected static ColumnCategory Categorize(string? dataType) => dataType switch
    {
        "char" or "varchar" or "nchar" or "nvarchar" or "text" or "ntext" => ColumnCategory.Text,
        "tinyint" or "smallint" or "int" or "bigint" or "decimal" or "numeric" or "float" or "real" or "money" or "smallmoney" => ColumnCategory.Numeric,
        _ => ColumnCategory.Other,
    };

    /// <summary>The profile's rules whose column exists and can be masked, each with the function to apply: one that
    /// doesn't fit the column becomes Default. Each rule left out or changed gets a warning.</summary>
    protected static List<(MaskingRule Rule, ColumnInfo Column, MaskFunction Function)> ValidRules(MaskingPlan plan, List<string> warnings)
    {
        var valid = new List<(MaskingRule, ColumnInfo, MaskFunction)>();
        foreach (var rule in plan.Profile.Rules)
        {
            var column = plan.Schema.FindColumn(rule.Schema, rule.Table, rule.Column);
            if (column is null || !column.IsMaskable)
            {
                warnings.Add($"{rule.Key} is skipped: {column?.NotMaskableReason ?? "no such column"}.");
                continue;
            }
            // Default and any other type take the column's own category, so they always fit; Email
            // on an int column needs Text but finds Numeric.
            var needs = rule.Function.Type switch
            {
                MaskFunctionType.Email or MaskFunctionType.PartialReveal or MaskFunctionType.PartialText => ColumnCategory.Text,
                MaskFunctionType.RandomNumber => ColumnCategory.Numeric,
                _ => column.Category,
            };
            var function = rule.Function;
            if (needs != column.Category)
            {
                warnings.Add($"{rule.Function} does not fit {rule.Key} ({column.DataType}): Default is used instead.");
                // The replacement has Type Default and zero or empty parameters; the rule itself
                // is kept, and the warning shows the function asked for.
                function = new MaskFunction();
            }
            // Rules stay in profile order, and duplicates for one column are not merged.
            valid.Add((rule, column, function));
        }
        return valid;
    }

    /// <summary>A SQL string literal, single quotes doubled.</summary>
    protected static string SqlString(string value) => "'" + value.Replace("'", "''") + "'";

    /// <summary>Runs the command and reads its first result set.</summary>
    protected static async Task<DataPreview> ReadPreviewAsync(DbCommand command, string? asUser, CancellationToken ct)
    {
        // The command's connection must already be open, since this does not call EnsureOpenAsync,
        // and every row is read, so any row limit has to be in the command's SQL.
        await using var reader = await command.ExecuteReaderAsync(ct);
        var preview = new DataPreview { AsUser = asUser };
        for (var i = 0; i < reader.FieldCount; i++) preview.Columns.Add(reader.GetName(i));
        while (await reader.ReadAsync(ct))
            preview.Rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : reader.GetValue(i)).ToArray());
        return preview;
    }
}
