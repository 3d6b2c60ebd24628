/*
 * Immutable record of a reason string and an optional value that defaults to null.
 */
namespace ModuleShared;

public record LockedParamInfo(string Reason, string Value = null);
