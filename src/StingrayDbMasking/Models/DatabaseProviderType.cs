/*
 * Kind of database a provider or script targets; SQL Server is the only one.
 */
namespace StingrayDbMasking.Models;

public enum DatabaseProviderType { SqlServer }
