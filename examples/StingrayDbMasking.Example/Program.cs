/*
 * Command-line example that connects through the provider the builder registers and prints each
 * table's columns with type, category, maskability and any existing mask, then lists the database
 * users. It reads a masking profile from JSON and builds a plan from the masked and exempt user
 * names given as arguments. It prints the apply script, previews up to five rows of each table a
 * rule names as each masked user, and prints the remove script; the scripts are printed, not run.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using StingrayDbMasking.Configuration;
using StingrayDbMasking.Models;
using StingrayDbMasking.SqlServer;

// The fourth argument, the exempt users, is optional; fewer than three arguments end with exit
// code 1.
if (args.Length < 3)
{
    Console.Error.WriteLine("usage: <connection string> <profile.json> <masked users, comma-separated> [<exempt users, comma-separated>]");
    return 1;
}
var provider = new StingrayDbMaskingBuilder().AddSqlServer().Providers[0];
Console.WriteLine($"{provider.DisplayName}: {provider.MaskingTechnology}");

await using var connection = provider.CreateConnection(args[0]);
var schema = await provider.GetSchemaAsync(connection);
Console.WriteLine($"Server {schema.ServerVersion}, database {schema.DatabaseName}");
foreach (var table in schema.Tables)
{
    Console.WriteLine($"{table.Schema}.{table.Name}");
    foreach (var c in table.Columns)
        Console.WriteLine($"  {c.Name} {c.DataType}({c.MaxLength}) {c.Category}, {(c.IsMaskable ? "maskable" : "not maskable: " + c.NotMaskableReason)}" +
                          (c.ExistingMask is null ? "" : $", masked with {c.ExistingMask}"));
}

var users = await provider.GetUsersAsync(connection);
foreach (var user in users) Console.WriteLine($"User {user.Name} ({user.Type}) {user.Notes}");

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
// Web defaults match camel-case property names without regard to case, and the converter lets
// enums be given by name, such as "AllColumns".
var profile = JsonSerializer.Deserialize<MaskingProfile>(File.ReadAllText(args[1]), json)!;
// A missing argument gives an empty list; "a, ,b" gives a and b, as blank entries are dropped
// after trimming.
string[] Names(int i) => args.Length > i ? args[i].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : [];
var plan = new MaskingPlan { Schema = schema, Profile = profile, AllUsers = users, MaskedUsers = Names(2), ExemptUsers = Names(3) };

void Print(string title, MaskingScript script)
{
    Console.WriteLine($"-- {title}");
    foreach (var statement in script.Statements) Console.WriteLine($"{statement.Sql}\n{script.BatchSeparator}");
    foreach (var warning in script.Warnings) Console.WriteLine($"-- warning: {warning}");
}

Print("Apply", provider.BuildApplyScript(plan));
// Only tables that some rule names, compared as schema.table without regard to case.
foreach (var table in schema.Tables.Where(t => profile.Rules.Any(r => string.Equals($"{r.Schema}.{r.Table}", $"{t.Schema}.{t.Name}", StringComparison.OrdinalIgnoreCase))))
    foreach (var user in plan.MaskedUsers)
    {
        var preview = await provider.PreviewDataAsync(connection, plan, table, user, 5);
        Console.WriteLine($"-- {table.Schema}.{table.Name} as {preview.AsUser}\n{string.Join(" | ", preview.Columns)}");
        foreach (var row in preview.Rows) Console.WriteLine(string.Join(" | ", row.Select(v => v ?? "NULL")));
    }
Print("Remove", provider.BuildRemoveScript(plan));
return 0;
