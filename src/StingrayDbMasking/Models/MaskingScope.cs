/*
 * Whether a profile covers only its selected columns or all columns.
 */
namespace StingrayDbMasking.Models;

public enum MaskingScope { SelectedColumns, AllColumns }
