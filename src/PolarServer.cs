/*
 * Activates, validates and deactivates a license key through the customer portal's license-key
 * endpoints, and turns each answer into a LicenseServerResult. Every call posts through PostAsync,
 * which folds network, timeout and parse failures into a status code and a possibly undefined JSON
 * root. Refusal maps any status but 200 or 204 to a user-facing message. Activation and validation
 * answers must also pass Accept, which ties the key to this organization and a configured benefit.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Pelravia;

/// <summary>
/// Unreachable marks network failures and answers that couldn't be interpreted, as distinct from a
/// plain refusal by the server.
/// </summary>
sealed record LicenseServerResult(bool Success, string? InstanceId = null,
    string? Error = null, bool Unreachable = false,
    string? CustomerName = null, int? ActivationLimit = null);

// Talks to the customer portal API, which keyless activation exists so the app can
// use - the licensing API proper requires the developer's Organization Access Token.
sealed class PolarServer : ILicenseServer
{
    HttpClient http;
    Guid organizationId;
    /// <summary>
    /// An empty array, like an empty organization id, stops every request before it is sent.
    /// </summary>
    Guid[] benefits;

    public PolarServer(HttpClient http, Guid organizationId, Guid[] benefits)
    {
        this.http = http;
        this.organizationId = organizationId;
        this.benefits = benefits;
    }

    public static HttpClient CreateHttpClient()
    {
        // Action names such as "activate" resolve against this base address because it ends with a
        // slash; without the slash the last segment would be replaced.
        var client = new HttpClient
        {
            BaseAddress = new Uri("https://api.polar.sh/v1/customer-portal/license-keys/"),
            Timeout = TimeSpan.FromSeconds(20),
        };
        client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return client;
    }

    public async Task<LicenseServerResult> ActivateAsync(string key, string instanceName,
        CancellationToken ct)
    {
        var (status, root) = await PostAsync("activate",
            new { key, organization_id = organizationId, label = instanceName }, ct);

        // Forbidden reads as "all activations in use" when its detail mentions a limit or is
        // missing; any other 403, and any 400, reads as not accepted.
        var refused = Refusal(status, root);
        if (refused is not null)
        {
            return refused;
        }

        // The key is nested under license_key, and the new activation's own top-level id becomes
        // the instance id; a missing key object leaves a default element that Accept rejects.
        var licenseKey = root.TryGetProperty("license_key", out var lk)
            && lk.ValueKind == JsonValueKind.Object ? lk : default;
        return Accept(licenseKey, Text(root, "id"));
    }

    public async Task<LicenseServerResult> ValidateAsync(string key, string instanceId,
        CancellationToken ct)
    {
        var (status, root) = await PostAsync("validate",
            new { key, organization_id = organizationId, activation_id = instanceId }, ct);

        var refused = Refusal(status, root);
        if (refused is not null)
        {
            return refused;
        }

        // The endpoint quietly answers for any valid key, so the instance id has to be
        // checked explicitly or a pirated key would pass for anyone.
        var activation = root.TryGetProperty("activation", out var a)
            && a.ValueKind == JsonValueKind.Object ? Text(a, "id") : null;
        // A missing activation id yields null, which never matches, so the key is refused.
        if (!string.Equals(activation, instanceId, StringComparison.OrdinalIgnoreCase))
        {
            return new LicenseServerResult(Success: false,
                Error: "The license key wasn't accepted.");
        }

        // In this answer the root itself is the key object.
        return Accept(root, instanceId);
    }

    public async Task<LicenseServerResult> DeactivateAsync(string key, string instanceId,
        CancellationToken ct)
    {
        var (status, root) = await PostAsync("deactivate",
            new { key, organization_id = organizationId, activation_id = instanceId }, ct);

        // A 204 with an empty body reaches Refusal with an undefined root and counts as success.
        return Refusal(status, root)
            ?? new LicenseServerResult(Success: true);
    }

    async Task<(HttpStatusCode Status, JsonElement Root)> PostAsync(string action,
        object body, CancellationToken ct)
    {
        // Status 0 is a sentinel that Refusal turns into the not-set-up message.
        if (organizationId == Guid.Empty || benefits.Length == 0)
        {
            return (0, default);
        }

        try
        {
            using var response = await http.PostAsJsonAsync(action, body, ct);
            var text = await response.Content.ReadAsStringAsync(ct);
            if (text.Length == 0)
            {
                return (response.StatusCode, default);
            }

            using var document = JsonDocument.Parse(text);
            // Clone keeps the element valid after the document is disposed.
            return (response.StatusCode, document.RootElement.Clone());
        }
        catch (HttpRequestException)
        {
            // 503 with an undefined root is the one combination Refusal treats as unreachable; a
            // real 503 carrying a JSON body falls to the unexpected-answer case.
            return (HttpStatusCode.ServiceUnavailable, default);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only a timeout is caught here; cancellation requested by the caller propagates.
            return (HttpStatusCode.ServiceUnavailable, default);
        }
        catch (JsonException)
        {
            // No Refusal case names 422, so a body that isn't JSON ends as an unexpected answer.
            return (HttpStatusCode.UnprocessableEntity, default);
        }
    }

    // A refused answer has a sentence of its own; only "nothing we recognize" is unreachable.
    static LicenseServerResult? Refusal(HttpStatusCode status, JsonElement root) => status switch
    {
        0 => new LicenseServerResult(Success: false,
            Error: "Licensing isn't set up in this build of Pelravia yet."),
        HttpStatusCode.OK or HttpStatusCode.NoContent => null,
        HttpStatusCode.NotFound => new LicenseServerResult(Success: false,
            Error: "That license key wasn't found. Check it for typos; it's in your purchase email."),
        HttpStatusCode.Forbidden when (Text(root, "detail") ?? "")
            .Contains("limit", StringComparison.OrdinalIgnoreCase)
            || Text(root, "detail") is null
            => new LicenseServerResult(Success: false,
                Error: "All of this license's activations are in use. Remove it from a PC that no longer needs it, or buy another license."),
        HttpStatusCode.BadRequest or HttpStatusCode.Forbidden => new LicenseServerResult(Success: false,
            Error: "The license key wasn't accepted."),
        HttpStatusCode.ServiceUnavailable when root.ValueKind == JsonValueKind.Undefined
            => new LicenseServerResult(Success: false,
                Error: "Couldn't reach the license server. Check your internet connection and try again.",
                Unreachable: true),
        _ => new LicenseServerResult(Success: false,
            Error: "The license server sent an unexpected answer. Please try again later.",
            Unreachable: true),
    };

    // Every 200 answer is checked before its key reads as valid. The endpoints
    // accept a key issued under any product's access token, so without these two
    // checks, activating another app's license key with this app's URLs would grant
    // it here.
    LicenseServerResult Accept(JsonElement key, string? instanceId)
    {
        if (key.ValueKind != JsonValueKind.Object || instanceId is null)
        {
            return new LicenseServerResult(Success: false,
                Error: "The license server sent an unexpected answer. Please try again later.",
                Unreachable: true);
        }
        // Example: a mismatched organization_id, a benefit_id outside the configured list, or any
        // status but "granted" (a missing status passes) reports a different product.
        if (!Guid.TryParse(Text(key, "organization_id"), out var organization)
            || organization != organizationId
            || !Guid.TryParse(Text(key, "benefit_id"), out var benefit)
            || !benefits.Contains(benefit)
            || Text(key, "status") is not (null or "granted"))
        {
            return new LicenseServerResult(Success: false,
                Error: "This license key is for a different product.");
        }

        // The display name falls back to billing_name.
        var customer = key.TryGetProperty("customer", out var c)
            && c.ValueKind == JsonValueKind.Object ? Text(c, "name") ?? Text(c, "billing_name") : null;
        var limit = key.TryGetProperty("limit_activations", out var l)
            && l.ValueKind == JsonValueKind.Number ? l.GetInt32() : (int?)null;
        return new LicenseServerResult(Success: true, InstanceId: instanceId,
            CustomerName: customer, ActivationLimit: limit);
    }

    /// <summary>
    /// Returns null instead of throwing for a non-object element, a missing property or a
    /// non-string value, so lookups on a default element are harmless.
    /// </summary>
    static string? Text(JsonElement e, string p) => e.ValueKind == JsonValueKind.Object
        && e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}
