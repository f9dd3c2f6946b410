/*
 * Reads SQL Server table, column and principal metadata, builds T-SQL scripts that add or drop
 * dynamic data masks and set UNMASK permissions, and previews table rows, optionally as another
 * database user. GetSchemaAsync stores a granular-UNMASK flag as a string in the schema's
 * Properties. BuildApplyScript and BuildRemoveScript read that flag back through IsGranular to
 * choose between per-table and database-wide permission statements, so a plan whose schema lacks
 * the flag gets database-wide handling. GetUsersAsync marks the connection user, and the script
 * builders and PreviewDataAsync check that mark to skip it, warn about it or run without
 * impersonation.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using StingrayDbMasking.Models;
using StingrayDbMasking.Providers;

namespace StingrayDbMasking.SqlServer;

/// <summary>SQL Server dynamic data masking.
/// Requires SQL Server 2016 or later. Where the server supports granular UNMASK (SQL Server 2022 or Azure SQL),
/// UNMASK is granted or denied per table; otherwise it is managed database-wide.</summary>
public sealed class SqlServerMaskingProvider : MaskingProviderBase
{
    /// <summary>
    /// Key in DatabaseSchema.Properties. Its value is bool.ToString output ("True"/"False"), which
    /// IsGranular parses back.
    /// </summary>
    public const string GranularUnmaskProperty = "GranularUnmask";

    public override DatabaseProviderType Type => DatabaseProviderType.SqlServer;
    public override string DisplayName => "SQL Server";
    public override string MaskingTechnology => "Dynamic Data Masking";

    public override string Requirements =>
        "SQL Server 2016+ or Azure SQL. The connection needs ALTER ANY MASK, ALTER on the tables and permission to GRANT/DENY UNMASK. " +
        "Members of db_owner / sysadmin always see real data.";

    public override bool SupportsTransactionalScripts => true;
    public override bool SupportsImpersonatedPreview => true;

    /// <summary>
    /// The connection is returned unopened. GetSchemaAsync and PreviewDataAsync open it through
    /// EnsureOpenAsync before querying.
    /// </summary>
    public override DbConnection CreateConnection(string connectionString) => new SqlConnection(connectionString);

    public override async Task<DatabaseSchema> GetSchemaAsync(DbConnection connection, CancellationToken ct = default)
    {
        await EnsureOpenAsync(connection, ct);
        // The query returns one row, taken with [0]. Null server properties fall back to 0 for the
        // two numbers.
        var version = (await QueryAsync(connection,
            "SELECT CAST(SERVERPROPERTY('ProductMajorVersion') AS int), CAST(SERVERPROPERTY('EngineEdition') AS int), " +
            "CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(64))", r =>
                (Major: GetInt(r, 0) ?? 0, Edition: GetInt(r, 1) ?? 0, Text: GetString(r, 2)), ct))[0];
        // Granular when the major version is 16 or more, or the engine edition is 5, 8 or 12. For
        // example, major 15 with edition 3 gives false, and major 16 with any edition gives true.
        var granular = version.Major >= 16 || version.Edition is 5 or 8 or 12;

        // Returns one row per column of every table not shipped by the server, sorted by schema,
        // table and column_id, so grouping keeps the column order. The last bit is 1 when a
        // schema-bound reference points at the column.
        var cols = await QueryAsync(connection, """
            SELECT s.name, t.name, c.name, ty.name, c.max_length, c.is_nullable, c.column_id,
                   c.is_computed, CAST(CASE WHEN c.encryption_type IS NOT NULL THEN 1 ELSE 0 END AS bit),
                   c.is_filestream, c.is_column_set, mc.masking_function,
                   CAST(CASE WHEN EXISTS (SELECT 1 FROM sys.sql_expression_dependencies d
                                          WHERE d.referenced_id = c.object_id AND d.referenced_minor_id = c.column_id
                                            AND d.is_schema_bound_reference = 1) THEN 1 ELSE 0 END AS bit)
            FROM sys.tables t
            JOIN sys.schemas s ON s.schema_id = t.schema_id
            JOIN sys.columns c ON c.object_id = t.object_id
            JOIN sys.types ty ON ty.user_type_id = c.user_type_id
            LEFT JOIN sys.masked_columns mc ON mc.object_id = c.object_id AND mc.column_id = c.column_id
            WHERE t.is_ms_shipped = 0
            ORDER BY s.name, t.name, c.column_id
            """, r =>
        {
            var type = GetString(r, 3);
            // The first true flag decides the reason, checked in the order computed, Always
            // Encrypted, FILESTREAM, column set, then schema-bound dependency. A null reason means
            // the column is maskable.
            var notMaskable =
                GetBool(r, 7) ? "computed column" :
                GetBool(r, 8) ? "Always Encrypted column" :
                GetBool(r, 9) ? "FILESTREAM column" :
                GetBool(r, 10) ? "sparse column set" :
                GetBool(r, 12) ? "used by a computed column or schema-bound object" : null;
            // max_length is in bytes, so nvarchar and nchar are halved to characters: nvarchar(50)
            // reports 100 and becomes 50. A value of -1 (max) or 0 fails the > 0 pattern and gives
            // null.
            var column = new ColumnInfo
            {
                Name = GetString(r, 2)!,
                DataType = type,
                Category = Categorize(type),
                MaxLength = GetInt(r, 4) is > 0 and var mx ? (type is "nvarchar" or "nchar" ? mx / 2 : mx) : null,
                IsNullable = GetBool(r, 5),
                Ordinal = GetInt(r, 6) ?? 0,
                IsMaskable = notMaskable is null,
                NotMaskableReason = notMaskable,
                ExistingMask = GetString(r, 11),
            };
            return (Schema: GetString(r, 0)!, Table: GetString(r, 1)!, Column: column);
        }, ct);
        // GroupBy keeps the order in which keys first appear, so tables follow the query's schema
        // and table order.
        var tables = cols.GroupBy(x => (x.Schema, x.Table))
            .Select(g => new TableInfo { Schema = g.Key.Schema, Name = g.Key.Table, Columns = g.Select(x => x.Column).ToList() })
            .ToList();

        // The granular flag travels with the schema so the script builders can use it later
        // without a connection.
        return new DatabaseSchema
        {
            Provider = Type,
            DatabaseName = connection.Database,
            ServerVersion = version.Text,
            Tables = tables,
            Properties = { [GranularUnmaskProperty] = granular.ToString() },
        };
    }

    public override async Task<IReadOnlyList<DatabaseUser>> GetUsersAsync(DbConnection connection, CancellationToken ct = default)
    {
        // Lists database principals, excluding fixed roles and the named built-in ones. The fourth
        // column is 1 only for a database-level (class 0) UNMASK that is granted, with or without
        // GRANT OPTION.
        var users = await QueryAsync(connection,
            "SELECT dp.name, dp.type_desc, " +
            "CAST(CASE WHEN IS_ROLEMEMBER('db_owner', dp.name) = 1 THEN 1 ELSE 0 END AS bit), " +
            "CAST(CASE WHEN EXISTS (SELECT 1 FROM sys.database_permissions p " +
            "WHERE p.grantee_principal_id = dp.principal_id AND p.permission_name = 'UNMASK' " +
            "AND p.state IN ('G','W') AND p.class = 0) THEN 1 ELSE 0 END AS bit) " +
            "FROM sys.database_principals dp " +
            "WHERE dp.principal_id > 4 AND dp.is_fixed_role = 0 " +
            "AND dp.type IN ('S','U','G','E','X','C','K','R') " +
            "AND dp.name NOT IN ('guest','INFORMATION_SCHEMA','sys','public') " +
            "ORDER BY dp.name",
            r =>
            {
                // Only db_owner membership sets AlwaysSeesRealData here. A database-level UNMASK
                // shows up only in Notes.
                var owner = GetBool(r, 2);
                var unmask = GetBool(r, 3);
                return new DatabaseUser
                {
                    Name = GetString(r, 0)!,
                    Type = GetString(r, 1),
                    AlwaysSeesRealData = owner,
                    Notes = owner ? "db_owner: always sees real data" : unmask ? "has database-level UNMASK" : null,
                };
            }, ct);

        // Returns a single row describing the identity this connection runs as and the rights that
        // bypass masking.
        var current = (await QueryAsync(connection,
            "SELECT USER_NAME(), SUSER_SNAME(), IS_SRVROLEMEMBER('sysadmin'), IS_MEMBER('db_owner'), " +
            "HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'CONTROL'), HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'UNMASK')",
            r => (User: GetString(r, 0)!, Login: GetString(r, 1)!,
                  Sysadmin: GetInt(r, 2) == 1, DbOwner: GetInt(r, 3) == 1, Control: GetInt(r, 4) == 1, Unmask: GetInt(r, 5) == 1), ct))[0];
        // The first matching reason is kept, checked in the order sysadmin, dbo, db_owner,
        // CONTROL, UNMASK. Null means the connection user sees masked data.
        var why = current.Sysadmin ? "sysadmin" :
            current.User == "dbo" ? "database owner (dbo)" :
            current.DbOwner ? "member of db_owner" :
            current.Control ? "CONTROL permission on the database" :
            current.Unmask ? "UNMASK permission (direct or through a role)" : null;

        // The match ignores case. If the user is found, its entry is replaced in place and keeps
        // its type; otherwise a new entry goes first with type "CONNECTION_USER". Login is set
        // only when it differs from the user name.
        var index = users.FindIndex(u => string.Equals(u.Name, current.User, StringComparison.OrdinalIgnoreCase));
        var entry = new DatabaseUser
        {
            Name = current.User,
            Login = string.Equals(current.Login, current.User, StringComparison.OrdinalIgnoreCase) ? null : current.Login,
            Type = index >= 0 ? users[index].Type : "CONNECTION_USER",
            IsConnectionUser = true,
            AlwaysSeesRealData = why != null,
            Notes = why == null ? "connection user" : $"connection user · {why}: always sees real data",
        };
        if (index >= 0) users[index] = entry;
        else users.Insert(0, entry);
        return users;
    }

    public override MaskingScript BuildApplyScript(MaskingPlan plan)
    {
        // Mask statements come first, then permission statements for masked users, then for exempt
        // users, all separated by GO batches.
        var s = new MaskingScript { Provider = Type, BatchSeparator = "GO" };
        var rules = ValidRules(plan, s.Warnings).ToList();
        var granular = IsGranular(plan.Schema);

        foreach (var (rule, column, function) in rules)
        {
            // ToNative renders the function text, and SqlString wraps it as a string literal for
            // the FUNCTION clause.
            s.Statements.Add(new ScriptStatement(
                $"ALTER TABLE {Q(rule.Schema)}.{Q(rule.Table)} ALTER COLUMN {Q(rule.Column)} ADD MASKED WITH (FUNCTION = {SqlString(ToNative(function))});",
                $"Mask {rule.Key} with {function}"));
        }

        // Per-table UNMASK statements cover only tables that received a mask in this script.
        var affectedTables = rules.Select(r => (r.Rule.Schema, r.Rule.Table)).Distinct().ToList();
        // Lookups by user name ignore case. Users missing from AllUsers still get statements,
        // because known is null and the null-conditional checks fall through.
        var byName = plan.AllUsers.ToDictionary(u => u.Name, StringComparer.OrdinalIgnoreCase);

        // The connection user gets no statement, only a warning that depends on whether it already
        // bypasses masking.
        void ApplyToUser(string user, bool shouldBeMasked)
        {
            var known = byName.GetValueOrDefault(user);
            if (known?.IsConnectionUser == true)
            {
                s.Warnings.Add(known.AlwaysSeesRealData
                    ? $"'{UserLabel(known)}' is the connection user and cannot be masked ({known.Notes}). " +
                      "Connect your application or report with a separate non-admin login to see masked data; this login can keep applying and removing masks."
                    : $"'{UserLabel(known)}' is the connection user: it has no UNMASK permission, so it sees masked data as soon as this script runs. " +
                      "It can still remove the masks (dropping a mask needs ALTER ANY MASK, not UNMASK).");
                return;
            }
            // This only warns; the DENY or REVOKE below is still emitted.
            if (known?.AlwaysSeesRealData == true)
                s.Warnings.Add($"User '{user}' always sees real data ({known.Notes}). Remove it from db_owner / revoke its UNMASK to mask data for it.");
            // In granular mode, masked users get DENY and exempt users get GRANT on each affected
            // table. Otherwise one database-wide REVOKE or GRANT is emitted per user.
            if (granular)
            {
                foreach (var (schema, table) in affectedTables)
                    s.Statements.Add(shouldBeMasked
                        ? new ScriptStatement($"DENY UNMASK ON OBJECT::{Q(schema)}.{Q(table)} TO {Q(user)};", $"{user} sees masked data in {schema}.{table}")
                        : new ScriptStatement($"GRANT UNMASK ON OBJECT::{Q(schema)}.{Q(table)} TO {Q(user)};", $"{user} sees real data in {schema}.{table}"));
            }
            else
            {
                s.Statements.Add(shouldBeMasked
                    ? new ScriptStatement($"REVOKE UNMASK FROM {Q(user)};", $"{user} sees masked data")
                    : new ScriptStatement($"GRANT UNMASK TO {Q(user)};", $"{user} sees real data (database-wide UNMASK)"));
            }
        }

        foreach (var user in plan.MaskedUsers)
            ApplyToUser(user, true);
        foreach (var user in plan.ExemptUsers)
        {
            // Exempt users that already see real data are skipped with no statement and no
            // warning.
            if (byName.TryGetValue(user, out var known) && known.AlwaysSeesRealData) continue;

            if (known?.IsConnectionUser == true)
            {
                s.Warnings.Add($"'{UserLabel(known)}' is the connection user and has no UNMASK permission, so it will see masked data. " +
                               $"A user cannot grant itself permissions: another administrator must run GRANT UNMASK TO {Q(user)}; if it needs real data.");
                continue;
            }
            // With AllColumns scope, database roles listed as exempt are skipped, so no GRANT is
            // emitted for them.
            if (plan.Profile.Scope == MaskingScope.AllColumns && known?.Type == "DATABASE_ROLE") continue;
            ApplyToUser(user, false);
        }

        if (plan.Profile.Scope == MaskingScope.AllColumns)
            s.Warnings.Add("SQL Server masks data for every user without UNMASK. Users created after this script runs will see masked data until they are granted UNMASK.");
        // Shown only when there are masked users, because only they depend on database-wide
        // REVOKE.
        if (!granular && plan.MaskedUsers.Count > 0)
            s.Warnings.Add("This server does not support granular UNMASK (SQL Server < 2022): UNMASK is managed database-wide, and users that inherit UNMASK from a role still see real data.");
        return s;
    }

    public override MaskingScript BuildRemoveScript(MaskingPlan plan)
    {
        var s = new MaskingScript { Provider = Type, BatchSeparator = "GO" };
        var granular = IsGranular(plan.Schema);
        // Collects every table named by a profile rule whose column still exists, whether or not
        // that column currently has a mask.
        var affectedTables = new HashSet<(string Schema, string Table)>();

        // Only masks listed in the profile's rules are dropped.
        foreach (var rule in plan.Profile.Rules)
        {
            var column = plan.Schema.FindColumn(rule.Schema, rule.Table, rule.Column);
            if (column is null) continue;
            affectedTables.Add((rule.Schema, rule.Table));
            // ExistingMask comes from the schema snapshot, so a mask added after the snapshot was
            // read gets no DROP statement.
            if (column.ExistingMask is not null)
                s.Statements.Add(new ScriptStatement($"ALTER TABLE {Q(rule.Schema)}.{Q(rule.Table)} ALTER COLUMN {Q(rule.Column)} DROP MASKED;", "Remove mask from " + rule.Key));
        }

        // Grants/denies are only cleared when per-table UNMASK grants were used.
        if (granular)
        {
            // Per-table REVOKE clears both an earlier GRANT and an earlier DENY. Users are
            // deduplicated ignoring case, and the connection user is left out, matching
            // BuildApplyScript.
            var connectionUsers = plan.AllUsers.Where(u => u.IsConnectionUser).Select(u => u.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var user in plan.MaskedUsers.Concat(plan.ExemptUsers).Distinct(StringComparer.OrdinalIgnoreCase)
                                            .Where(u => !connectionUsers.Contains(u)))
                foreach (var (schema, table) in affectedTables)
                    s.Statements.Add(new ScriptStatement($"REVOKE UNMASK ON OBJECT::{Q(schema)}.{Q(table)} FROM {Q(user)};", $"Clear UNMASK grant/deny for {user} on {schema}.{table}", true));
        }
        else s.Warnings.Add("Database-wide UNMASK grants are left in place because other masks may rely on them. Revoke them manually if no longer needed.");

        // Detects drop statements by the suffix of their SQL text. This relies on the exact "DROP
        // MASKED;" wording used above.
        if (!s.Statements.Any(st => st.Sql.EndsWith("DROP MASKED;")))
            s.Warnings.Add("No masked columns of this profile were found in the database.");
        return s;
    }

    public override async Task<DataPreview> PreviewDataAsync(DbConnection connection, MaskingPlan plan, TableInfo table, string? asUser, int maxRows, CancellationToken ct = default)
    {
        await EnsureOpenAsync(connection, ct);
        await using var command = (SqlCommand)connection.CreateCommand();
        // The row count is a parameter. Schema and table names are inserted through Q, since
        // identifiers cannot be parameters.
        var select = $"SELECT TOP (@rows) * FROM {Q(table.Schema)}.{Q(table.Name)};";
        // The connection user's identity needs no emulation: this connection already runs as it.
        if (plan.AllUsers.Any(u => u.IsConnectionUser && string.Equals(u.Name, asUser, StringComparison.OrdinalIgnoreCase)))
            asUser = null;
        // EXECUTE AS, the SELECT and REVERT run in one batch, so the rows are read under the given
        // user's masking rules and the connection returns to its own identity afterwards.
        command.CommandText = string.IsNullOrEmpty(asUser) ? select : $"EXECUTE AS USER = @user; {select} REVERT;";
        command.Parameters.AddWithValue("@rows", maxRows);
        // @user is added only when impersonating; otherwise the command text has no @user
        // placeholder.
        if (!string.IsNullOrEmpty(asUser)) command.Parameters.AddWithValue("@user", asUser);
        return await ReadPreviewAsync(command, asUser, ct);
    }

    /// <summary>Native MASKED WITH (FUNCTION = '...') syntax.</summary>
    public static string ToNative(MaskFunction fn) => fn.Type switch
    {
        MaskFunctionType.Default => "default()",
        MaskFunctionType.Email => "email()",
        MaskFunctionType.PartialReveal => $"partial({fn.Prefix},\"{fn.Padding}\",{fn.Suffix})",
        MaskFunctionType.RandomNumber => FormattableString.Invariant($"random({fn.RandomStart}, {fn.RandomEnd})"),
        MaskFunctionType.PartialText => $"partial(0,\"{fn.Padding}\",0)",
        _ => "default()",
    };

    /// <summary>
    /// Shows the login alongside the user when the two differ, for example "appLogin (user app)".
    /// </summary>
    private static string UserLabel(DatabaseUser u) => u.Login is null ? u.Name : $"{u.Login} (user {u.Name})";

    /// <summary>
    /// Gives false when the property is missing or not a valid bool, which selects database-wide
    /// UNMASK handling.
    /// </summary>
    private static bool IsGranular(DatabaseSchema schema) =>
        schema.Properties.TryGetValue(GranularUnmaskProperty, out var value) && bool.TryParse(value, out var result) && result;

    /// <summary>Quote an identifier in square brackets, doubling any closing bracket.</summary>
    public static string Q(string identifier) => "[" + identifier.Replace("]", "]]") + "]";
}
