/*
 * Async license server calls; activation takes an instance name, while validation and deactivation
 * take an instance id.
 */
namespace Pelravia;

interface ILicenseServer
{
	Task<LicenseServerResult> ActivateAsync(string key, string instanceName, CancellationToken ct);
	Task<LicenseServerResult> ValidateAsync(string key, string instanceId, CancellationToken ct);
	Task<LicenseServerResult> DeactivateAsync(string key, string instanceId, CancellationToken ct);
}
