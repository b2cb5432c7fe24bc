/*
 * Four states a check can be in: ok, action, problem or working.
 */
namespace Pelravia;

enum CheckState { Ok, Action, Problem, Working }
