using System.Data.Common;
using StingrayDbMasking.Configuration;
using StingrayDbMasking.Models;
using StingrayDbMasking.Providers;
using StingrayDbMasking.Stubs;
using Xunit;
using static StingrayDbMasking.Models.ColumnCategory;
using static StingrayDbMasking.Models.MaskFunctionType;

namespace StingrayDbMasking.SqlServer.Tests;

/// <summary>The provider as a caller takes it from the builder, against the SQL Server stand-in and its shop.json.</summary>
public class SqlServerMaskingProviderTests
{
    /// <summary>
    /// Started once for the class on a port the system picks, and left listening; shop.json is read
    /// from the test output folder.
    /// </summary>
    private static readonly int Port = new SqlServerStandIn(Path.Combine(AppContext.BaseDirectory, "shop.json")).Start(0);
    private static readonly MaskingProviderBase Provider = new StingrayDbMaskingBuilder().AddSqlServer().Providers[0];

    private static DbConnection Connect() =>
        Provider.CreateConnection($"Server=127.0.0.1,{Port};Database=Shop;User ID=masker;Password=x;Encrypt=False");

    private static async Task<MaskingPlan> PlanAsync(bool granular, string[] masked, string[] exempt, MaskingProfile profile)
    {
        await using var connection = Connect();
        var schema = await Provider.GetSchemaAsync(connection);
        // Overwrites the value read from the server, which the schema test expects to be True, so
        // a test can choose per-table or database-wide UNMASK statements.
        schema.Properties[SqlServerMaskingProvider.GranularUnmaskProperty] = granular.ToString();
        return new MaskingPlan { Schema = schema, Profile = profile, AllUsers = await Provider.GetUsersAsync(connection), MaskedUsers = masked, ExemptUsers = exempt };
    }

    private static MaskingRule Rule(string key, MaskFunctionType type)
    {
        var parts = key.Split('.');
        // Every rule gets the same parameters, Prefix 0, Padding XX, Suffix 2 and range 1 to 9,
        // which is why the expected SQL has partial(0,"XX",2) and random(1, 9); a key with fewer
        // than three parts throws.
        return new() { Schema = parts[0], Table = parts[1], Column = parts[2], Function = new() { Type = type, Padding = "XX", Suffix = 2, RandomStart = 1, RandomEnd = 9 } };
    }

    [Fact]
    public void AddSqlServer_RegistersTheProvider() =>
        Assert.IsType<SqlServerMaskingProvider>(Assert.Single(new StingrayDbMaskingBuilder().AddSqlServer().Providers));

    [Fact]
    public async Task GetSchema_ReadsTablesColumnsAndGranularUnmask()
    {
        await using var connection = Connect();
        var schema = await Provider.GetSchemaAsync(connection);
        Assert.Equal(["dbo.Customers", "sales.Orders"], schema.Tables.Select(t => $"{t.Schema}.{t.Name}"));
        var columns = schema.Tables[0].Columns;
        Assert.Equal(["Id", "Name", "Email", "Phone", "NameLength"], columns.Select(c => c.Name));
        Assert.Equal([Numeric, Text, Text, Text, Numeric], columns.Select(c => c.Category));
        Assert.Equal([4, 50, 100, 20, 4], columns.Select(c => c.MaxLength));
        Assert.Equal("computed column", columns[4].NotMaskableReason);
        Assert.False(columns[4].IsMaskable);
        Assert.Equal("email()", columns[2].ExistingMask);
        Assert.Equal("True", schema.Properties[SqlServerMaskingProvider.GranularUnmaskProperty]);
    }

    [Fact]
    public async Task GetUsers_FlagsTheConnectionUserInItsOwnRow()
    {
        await using var connection = Connect();
        var users = await Provider.GetUsersAsync(connection);
        Assert.Equal(["admin", "analyst", "auditor", "masker", "reporting"], users.Select(u => u.Name));
        Assert.Equal(("SQL_USER", true, false, "connection user"), (users[3].Type, users[3].IsConnectionUser, users[3].AlwaysSeesRealData, users[3].Notes));
        Assert.Equal("db_owner: always sees real data", users[0].Notes);
    }

    [Fact]
    public async Task PreviewData_RunsAsTheGivenUserOrAsTheConnection()
    {
        var plan = await PlanAsync(true, [], [], new());
        await using var connection = Connect();
        var preview = await Provider.PreviewDataAsync(connection, plan, plan.Schema.Tables[0], "analyst", 2);
        Assert.Equal("analyst", preview.AsUser);
        Assert.Equal(["Id", "Name", "Email", "Phone", "NameLength"], preview.Columns);
        Assert.Equal([[1, "Ada Lovelace", "xxxx", "555-0101", 12], [2, "Alan Turing", null, "555-0102", 11]], preview.Rows);
        // An empty user name is expected to preview as the connection's own user; all 3 rows of
        // Customers come back though 5 are allowed.
        Assert.Equal(3, (await Provider.PreviewDataAsync(connection, plan, plan.Schema.Tables[0], "", 5)).Rows.Count);
    }

    [Fact]
    public async Task ApplyScript_Granular_MasksEachColumnAndDeniesOrGrantsUnmaskPerTable()
    {
        var plan = await PlanAsync(true, ["analyst", "masker"], ["auditor"], new()
        {
            Rules = [Rule("dbo.Customers.Name", Default), Rule("dbo.Customers.Email", Email), Rule("dbo.Customers.Phone", PartialReveal),
                     Rule("sales.Orders.Quantity", RandomNumber), Rule("sales.Orders.ShipName", PartialText)],
        });
        var script = Provider.BuildApplyScript(plan);
        // Expected order: one ALTER per rule in profile order, then a DENY per masked table for
        // each masked user, then a GRANT per table for each exempt user; masker gets no statement,
        // only the warning below.
        Assert.Equal([
            "ALTER TABLE [dbo].[Customers] ALTER COLUMN [Name] ADD MASKED WITH (FUNCTION = 'default()');",
            "ALTER TABLE [dbo].[Customers] ALTER COLUMN [Email] ADD MASKED WITH (FUNCTION = 'email()');",
            "ALTER TABLE [dbo].[Customers] ALTER COLUMN [Phone] ADD MASKED WITH (FUNCTION = 'partial(0,\"XX\",2)');",
            "ALTER TABLE [sales].[Orders] ALTER COLUMN [Quantity] ADD MASKED WITH (FUNCTION = 'random(1, 9)');",
            "ALTER TABLE [sales].[Orders] ALTER COLUMN [ShipName] ADD MASKED WITH (FUNCTION = 'partial(0,\"XX\",0)');",
            "DENY UNMASK ON OBJECT::[dbo].[Customers] TO [analyst];", "DENY UNMASK ON OBJECT::[sales].[Orders] TO [analyst];",
            "GRANT UNMASK ON OBJECT::[dbo].[Customers] TO [auditor];", "GRANT UNMASK ON OBJECT::[sales].[Orders] TO [auditor];",
        ], script.Statements.Select(s => s.Sql));
        Assert.StartsWith("'masker' is the connection user", Assert.Single(script.Warnings));
    }

    [Fact]
    public async Task ApplyScript_DatabaseWide_RevokesOrGrantsUnmaskAndSkipsExemptRolesForAllColumns()
    {
        var plan = await PlanAsync(false, ["analyst", "admin"], ["auditor", "reporting"],
            new() { Scope = MaskingScope.AllColumns, Rules = [Rule("dbo.Customers.Name", Default)] });
        var script = Provider.BuildApplyScript(plan);
        // Skip(1) passes over the ALTER for Name; admin is revoked yet warned about, and the
        // exempt reporting gets no GRANT, as the test name expects of exempt roles under
        // AllColumns.
        Assert.Equal(["REVOKE UNMASK FROM [analyst];", "REVOKE UNMASK FROM [admin];", "GRANT UNMASK TO [auditor];"], script.Statements.Skip(1).Select(s => s.Sql));
        Assert.Collection(script.Warnings, w => Assert.StartsWith("User 'admin' always sees real data", w),
            w => Assert.StartsWith("SQL Server masks data for every user", w), w => Assert.Contains("does not support granular UNMASK", w));
    }

    [Fact]
    public async Task ApplyScript_WarnsOfRulesItSkipsOrChanges()
    {
        var plan = await PlanAsync(true, [], [], new() { Rules = [Rule("dbo.Customers.Fax", Default), Rule("dbo.Customers.NameLength", Default), Rule("dbo.customers.id", Email)] });
        var script = Provider.BuildApplyScript(plan);
        // Fax does not exist and NameLength is computed, so both are skipped; the lower-case id is
        // found and, being int, its Email rule falls back to Default, with the ALTER keeping the
        // rule's spelling.
        Assert.Equal(["dbo.Customers.Fax is skipped: no such column.", "dbo.Customers.NameLength is skipped: computed column.",
                      "Email does not fit dbo.customers.id (int): Default is used instead."], script.Warnings);
        Assert.Equal("ALTER TABLE [dbo].[customers] ALTER COLUMN [id] ADD MASKED WITH (FUNCTION = 'default()');", Assert.Single(script.Statements).Sql);
    }

    [Fact]
    public async Task RemoveScript_Granular_DropsExistingMasksAndRevokesPerTable()
    {
        var plan = await PlanAsync(true, ["analyst", "masker"], ["auditor"], new() { Rules = [Rule("dbo.Customers.Email", Email), Rule("dbo.Customers.Phone", PartialReveal)] });
        var script = Provider.BuildRemoveScript(plan);
        // Of the two rule columns only Email has an existing mask, so Phone gets no DROP; REVOKE
        // is expected for analyst and auditor, not for masker, and only the REVOKEs may fail
        // harmlessly.
        Assert.Equal(["ALTER TABLE [dbo].[Customers] ALTER COLUMN [Email] DROP MASKED;", "REVOKE UNMASK ON OBJECT::[dbo].[Customers] FROM [analyst];",
                      "REVOKE UNMASK ON OBJECT::[dbo].[Customers] FROM [auditor];"], script.Statements.Select(s => s.Sql));
        Assert.Equal([false, true, true], script.Statements.Select(s => s.ContinueOnError));
        Assert.Empty(script.Warnings);
    }

    [Fact]
    public async Task RemoveScript_DatabaseWide_LeavesGrantsAndWarnsWhenNoMaskIsFound()
    {
        var plan = await PlanAsync(false, ["analyst"], [], new() { Rules = [Rule("dbo.Customers.Phone", PartialReveal)] });
        var script = Provider.BuildRemoveScript(plan);
        Assert.Empty(script.Statements);
        Assert.Collection(script.Warnings, w => Assert.StartsWith("Database-wide UNMASK grants are left in place", w), w => Assert.StartsWith("No masked columns", w));
    }
}
