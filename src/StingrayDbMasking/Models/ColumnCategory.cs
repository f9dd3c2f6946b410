/*
 * Coarse kind of a column's type; mask functions are matched against it.
 */
namespace StingrayDbMasking.Models;

public enum ColumnCategory { Other, Text, Numeric }
