/*
 * Four check levels, valued in declared order from ok (0) to problem (3).
 */
namespace Pelravia.Shared;

public enum CheckLevel { Ok, Info, Warning, Problem }
