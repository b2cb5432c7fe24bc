/*
 * Four license states: trial, trial ended, licensed, or check needed.
 */
namespace Pelravia;

enum LicenseKind
{
	Trial,
	TrialEnded,
	Licensed,
	CheckNeeded,
}
