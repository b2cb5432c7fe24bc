using Shared = Pelravia.Shared;

namespace Pelravia;

enum CheckState { Ok, Action, Problem, Working }
