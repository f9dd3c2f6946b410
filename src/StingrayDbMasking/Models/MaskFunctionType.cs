/*
 * Mask functions a rule can ask for; Default is the enum's zero value.
 */
namespace StingrayDbMasking.Models;

public enum MaskFunctionType { Default, Email, PartialReveal, RandomNumber, PartialText }
