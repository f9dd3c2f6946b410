/*
 * Registers the SQL Server masking provider on a StingrayDbMaskingBuilder through AddProvider.
 */
using StingrayDbMasking.Configuration;

namespace StingrayDbMasking.SqlServer;

public static class SqlServerStingrayDbMaskingBuilderExtensions
{
    public static StingrayDbMaskingBuilder AddSqlServer(this StingrayDbMaskingBuilder builder) =>
        builder.AddProvider<SqlServerMaskingProvider>();
}
