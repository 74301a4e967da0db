using System.Net.Http.Json;

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CaldaDex.Models.Access;
using CaldaDex.Models.ControlPlane;
using CaldaDex.Models.Hosting;
using CaldaDex.Services.Ssh;
using CaldaDex.Services.Storage;

namespace CaldaDex.Services.ControlPlane;

/// <summary>
/// Calls the control plane Management API to retrieve hosted Cluster and Worker information.
/// </summary>
public class ControlPlaneApiService
{
	private readonly IAppSettingsService _appSettingsService;
	private readonly ISecureStorage _secureStorage;
	private readonly HttpClient _httpClient;
	private readonly SshFileService? _sshFileService;
	private readonly ILogger<ControlPlaneApiService>? _logger;

	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		PropertyNameCaseInsensitive = true,
	};

	/// <summary>
	/// The management route — the BrileVoAccess whose token authenticates the Management API.
	/// </summary>
	public const string InferHostDomainRouteId = "infer-host-domain";

	/// <summary>
	/// Fires when the backend rejects the stored token (HTTP 401) or returns 503.
	/// </summary>
	public event EventHandler? AuthenticationRequired;

	public ControlPlaneApiService(IAppSettingsService appSettingsService, ISecureStorage secureStorage, HttpClient httpClient, SshFileService? sshFileService = null, ILogger<ControlPlaneApiService>? logger = null)
	{
		_appSettingsService = appSettingsService;
		_secureStorage = secureStorage;
		_httpClient = httpClient;
		_sshFileService = sshFileService;
		_logger = logger;
	}

	private string? GetBaseUrl()
	{
		var url = _appSettingsService.Settings?.ControlPlaneUrl;
		if (string.IsNullOrWhiteSpace(url)) return null;
		return url.TrimEnd('/');
	}

	/// <summary>
	/// Resolves the management token: the vaulted BrileVoAccess is the source of truth
	/// (keyed by the connected ServerUrl), with a one-time migration from the legacy
	/// plaintext AppSettings.CpAccessToken field so existing sessions survive the upgrade.
	/// </summary>
	private async Task<string?> GetManagementTokenAsync()
	{
		var serverUrl = _appSettingsService.Settings?.ControlPlaneUrl;
		if (string.IsNullOrWhiteSpace(serverUrl)) return null;

		// The token is looked up on every request, so a token stored or replaced elsewhere takes
		// effect without recreating this service.
		var stored = await _secureStorage.FindByServerAndRouteAsync(serverUrl, InferHostDomainRouteId);
		if (stored is not null && !string.IsNullOrWhiteSpace(stored.EncodedAccessToken))
			return stored.EncodedAccessToken;

		var legacyToken = _appSettingsService.Settings?.CpAccessToken;
		if (!string.IsNullOrWhiteSpace(legacyToken))
		{
			try
			{
				await _secureStorage.StoreBrileVoAccessAsync(new BrileVoAccess
				{
					ServerUrl = serverUrl,
					RouteId = InferHostDomainRouteId,
					EncodedAccessToken = legacyToken,
					ServiceName = "hosting.example Management",
					PricingTier = "Migrated from AppSettings",
					PurchasedAt = DateTime.UtcNow,
				});
				// Scrub the plaintext copy from AppSettings.
				if (_appSettingsService.Settings is not null)
					_appSettingsService.Settings.CpAccessToken = null;
				_logger?.LogInformation("Migrated legacy CpAccessToken from AppSettings to SecureStorage");
			}
			catch (Exception ex)
			{
				_logger?.LogWarning(ex, "Failed to migrate legacy CpAccessToken — falling back to AppSettings value");
			}
			// The legacy token is returned even when migration fails, so the session keeps
			// working. A failed store is retried on the next call because the vault lookup still
			// finds nothing.
			return legacyToken;
		}

		return null;
	}

	/// <summary>
	/// Creates an HttpRequestMessage with the stored management token sent in the brilevo header.
	/// </summary>
	private async Task<HttpRequestMessage> CreateAuthenticatedRequestAsync(HttpMethod method, string url)
	{
		var request = new HttpRequestMessage(method, url);
		var managementToken = await GetManagementTokenAsync();
		if (!string.IsNullOrEmpty(managementToken))
			request.Headers.TryAddWithoutValidation("brilevo", managementToken);
		return request;
	}

	/// <summary>
	/// Sends an authenticated GET and returns null for a 401/503 (which also raises
	/// AuthenticationRequired).
	/// Transport failures still throw, exactly like a bare GetFromJsonAsync.
	/// </summary>
	private async Task<T?> GetAuthenticatedAsync<T>(string url, CancellationToken ct)
	{
		using var request = await CreateAuthenticatedRequestAsync(HttpMethod.Get, url);
		using var response = await _httpClient.SendAsync(request, ct);
		// 503 counts as an auth failure here as well as 401, so both make callers re-authenticate
		// instead of throwing from EnsureSuccessStatusCode.
		if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.ServiceUnavailable)
		{
			AuthenticationRequired?.Invoke(this, EventArgs.Empty);
			// Null here means auth was rejected, not an empty body; the list callers turn both
			// into an empty list, so they look alike to the UI.
			return default;
		}
		response.EnsureSuccessStatusCode();
		return await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct);
	}

	/// <summary>
	/// Gets all Clusters for the authenticated user.
	/// </summary>
	public async Task<List<ClusterDto>> GetClustersAsync(CancellationToken ct = default)
	{
		var baseUrl = GetBaseUrl();
		if (baseUrl is null) return new List<ClusterDto>();

		try
		{
			return await GetAuthenticatedAsync<List<ClusterDto>>($"{baseUrl}/management/tenants", ct)
				?? new List<ClusterDto>();
		}
		catch (Exception ex)
		{
			_logger?.LogError(ex, "Failed to get clusters from CP");
			return new List<ClusterDto>();
		}
	}

	/// <summary>
	/// Gets a specific Cluster by ID.
	/// </summary>
	public async Task<ClusterDto?> GetClusterAsync(string tenantId, CancellationToken ct = default)
	{
		var baseUrl = GetBaseUrl();
		if (baseUrl is null) return null;

		try
		{
			return await GetAuthenticatedAsync<ClusterDto>($"{baseUrl}/management/tenants/{tenantId}", ct);
		}
		catch (Exception ex)
		{
			_logger?.LogError(ex, "Failed to get cluster {TenantId}", tenantId);
			return null;
		}
	}

	/// <summary>
	/// Gets all Workers in a Cluster.
	/// </summary>
	public async Task<List<WorkerDto>> GetClusterWorkersAsync(string tenantId, CancellationToken ct = default)
	{
		var baseUrl = GetBaseUrl();
		if (baseUrl is null) return new List<WorkerDto>();

		try
		{
			return await GetAuthenticatedAsync<List<WorkerDto>>($"{baseUrl}/management/tenants/{tenantId}/workers", ct)
				?? new List<WorkerDto>();
		}
		catch (Exception ex)
		{
			_logger?.LogError(ex, "Failed to get workers for cluster {TenantId}", tenantId);
			return new List<WorkerDto>();
		}
	}

	/// <summary>
	/// Gets all Worker InstanceIds known to Control Plane (across all tenants).
	/// Used to detect ghost Workers that exist in Cloud Provider but not in CP.
	/// </summary>
	public async Task<HashSet<string>> GetAllWorkerIdsAsync(CancellationToken ct = default)
	{
		var baseUrl = GetBaseUrl();
		if (baseUrl is null) return new HashSet<string>();

		try
		{
			// Worker IDs are global — token sent, no tenant scope.
			var workerIds = await GetAuthenticatedAsync<List<string>>($"{baseUrl}/management/workers", ct);
			return workerIds != null ? new HashSet<string>(workerIds) : new HashSet<string>();
		}
		catch (Exception ex)
		{
			_logger?.LogError(ex, "Failed to get worker IDs from CP");
			return new HashSet<string>();
		}
	}

	/// <summary>
	/// Gets the scaling status of a Cluster.
	/// </summary>
	public async Task<ClusterStatusDto?> GetClusterStatusAsync(string tenantId, CancellationToken ct = default)
	{
		var baseUrl = GetBaseUrl();
		if (baseUrl is null) return null;

		try
		{
			return await GetAuthenticatedAsync<ClusterStatusDto>($"{baseUrl}/management/tenants/{tenantId}/status", ct);
		}
		catch (Exception ex)
		{
			_logger?.LogError(ex, "Failed to get status for cluster {TenantId}", tenantId);
			return null;
		}
	}

	/// <summary>
	/// Adds a new Worker to a Cluster via the Management API.
	/// Requires an authenticated session.
	/// </summary>
	public async Task<bool> AddWorkerAsync(string tenantId, AddWorkerRequestDto? request = null, CancellationToken ct = default)
	{
		var baseUrl = GetBaseUrl();
		if (baseUrl is null) return false;

		try
		{
			using var httpRequest = await CreateAuthenticatedRequestAsync(
				HttpMethod.Post,
				$"{baseUrl}/management/tenants/{tenantId}/workers");
			// JsonContent.Create (not PostAsJsonAsync) so serialization runs with the same
			// CamelCase options the DTOs expect.
			httpRequest.Content = JsonContent.Create(request ?? new AddWorkerRequestDto(), options: JsonOptions);

			var response = await _httpClient.SendAsync(httpRequest, ct);
			// Write calls report only success or failure; 401 and 503 don't raise
			// AuthenticationRequired here, unlike the GET paths.
			return response.IsSuccessStatusCode;
		}
		catch (Exception ex)
		{
			_logger?.LogError(ex, "Failed to add worker to cluster {TenantId}", tenantId);
			return false;
		}
	}

	/// <summary>
	/// Destroys a specific Worker in a Cluster via the Management API.
	/// Requires an authenticated session.
	/// </summary>
	public async Task<bool> DestroyWorkerAsync(string tenantId, string instanceId, CancellationToken ct = default)
	{
		var baseUrl = GetBaseUrl();
		if (baseUrl is null) return false;

		try
		{
			using var request = await CreateAuthenticatedRequestAsync(
				HttpMethod.Delete,
				$"{baseUrl}/management/tenants/{tenantId}/workers/{instanceId}");

			var response = await _httpClient.SendAsync(request, ct);
			return response.IsSuccessStatusCode;
		}
		catch (Exception ex)
		{
			_logger?.LogError(ex, "Failed to destroy worker {InstanceId} in cluster {TenantId}", instanceId, tenantId);
			return false;
		}
	}

	/// <summary>
	/// Updates a Cluster's search criteria via the Management API.
	/// Requires an authenticated session.
	/// </summary>
	public async Task<bool> UpdateClusterCriteriaAsync(string tenantId, ClusterSearchCriteriaDto criteria, CancellationToken ct = default)
	{
		var baseUrl = GetBaseUrl();
		if (baseUrl is null) return false;

		try
		{
			using var request = await CreateAuthenticatedRequestAsync(
				HttpMethod.Put,
				$"{baseUrl}/management/tenants/{tenantId}");
			// The body holds only searchCriteria, so this PUT sends just that field; whether the
			// server keeps other fields is decided server-side.
			request.Content = JsonContent.Create(new { searchCriteria = criteria }, options: JsonOptions);

			var response = await _httpClient.SendAsync(request, ct);
			return response.IsSuccessStatusCode;
		}
		catch (Exception ex)
		{
			_logger?.LogError(ex, "Failed to update criteria for cluster {TenantId}", tenantId);
			return false;
		}
	}

	/// <summary>
	/// Updates a Cluster's marketplace visibility and marketplace identity metadata.
	/// </summary>
	public async Task<bool> UpdateMarketplaceAsync(string tenantId, bool publishToMarketplace, string? marketplaceName, string? marketplaceDescription, CancellationToken ct = default)
	{
		var baseUrl = GetBaseUrl();
		if (baseUrl is null) return false;

		try
		{
			using var request = await CreateAuthenticatedRequestAsync(
				HttpMethod.Put,
				$"{baseUrl}/management/tenants/{tenantId}");
			request.Content = JsonContent.Create(
				new { publishToMarketplace, marketplaceName, marketplaceDescription },
				options: JsonOptions);

			var response = await _httpClient.SendAsync(request, ct);
			return response.IsSuccessStatusCode;
		}
		catch (Exception ex)
		{
			_logger?.LogError(ex, "Failed to update marketplace settings for cluster {TenantId}", tenantId);
			return false;
		}
	}

	/// <summary>
	/// Updates a Cluster's scaling mode via the Management API.
	/// When switching to "Always Ready" mode (1), also sets instance limits.
	/// </summary>
	public async Task<bool> UpdateScalingModeAsync(string tenantId, int scalingMode, int minInstances = 0, int maxInstances = 3, int idleTimeoutMinutes = 10, int maxLoad = 5, CancellationToken ct = default)
	{
		var baseUrl = GetBaseUrl();
		if (baseUrl is null) return false;

		try
		{
			using var request = await CreateAuthenticatedRequestAsync(
				HttpMethod.Put,
				$"{baseUrl}/management/tenants/{tenantId}");

			object payload;
			// Only mode 1 sends the scaling block; in any other mode the limit arguments are
			// ignored, so the defaults 0/3/10/5 apply only when switching to mode 1.
			if (scalingMode == 1)
			{
				payload = new
				{
					scalingMode,
					scaling = new { minInstances, maxInstances, idleTimeoutMinutes, maxLoad }
				};
			}
			else
			{
				payload = new { scalingMode };
			}

			request.Content = JsonContent.Create(payload, options: JsonOptions);

			var response = await _httpClient.SendAsync(request, ct);
			return response.IsSuccessStatusCode;
		}
		catch (Exception ex)
		{
			_logger?.LogError(ex, "Failed to update scaling mode for cluster {TenantId}", tenantId);
			return false;
		}
	}

	/// <summary>
	/// Deletes a Cluster via the Management API. Requires an authenticated session.
	/// </summary>
	public async Task<bool> DeleteClusterAsync(string tenantId, CancellationToken ct = default)
	{
		var baseUrl = GetBaseUrl();
		if (baseUrl is null) return false;

		try
		{
			using var request = await CreateAuthenticatedRequestAsync(
				HttpMethod.Delete,
				$"{baseUrl}/management/tenants/{tenantId}");

			var response = await _httpClient.SendAsync(request, ct);
			return response.IsSuccessStatusCode;
		}
		catch (Exception ex)
		{
			_logger?.LogError(ex, "Failed to delete cluster {TenantId}", tenantId);
			return false;
		}
	}

	/// <summary>
	/// Publishes the instance's snapshot via SSH, using the instance's SSH host (or public IP) and port.
	/// </summary>
	public Task<(bool Success, string SnapshotUrl, string ErrorMessage)> PublishSnapshotAsync(string tenantId, Instance instance, string managementToken)
	{
		var hostname = instance.SshHost ?? instance.PublicIpAddress;
		// A missing, zero or negative SshPort falls back to 22; SshHost wins over PublicIpAddress
		// when both are set.
		var sshPort = instance.SshPort is > 0 ? instance.SshPort.Value : 22;
		return PublishSnapshotAsync(tenantId, instance.Id, hostname, sshPort, managementToken);
	}

	/// <summary>
	/// Publishes the instance's own snapshot, resolving the management token from storage first.
	/// </summary>
	public async Task<(bool Success, string SnapshotUrl, string ErrorMessage)> PublishSnapshotAsync(string tenantId, string instanceId, string hostname, int sshPort)
	{
		var managementToken = await GetManagementTokenAsync();
		if (string.IsNullOrEmpty(managementToken))
			return (false, "", "No management token available");
		return await PublishSnapshotAsync(tenantId, instanceId, hostname, sshPort, managementToken);
	}

	/// <summary>
	/// SSH the instance and run <c>source /lib/startup-functions.sh && publish_snapshot</c>
	/// with an already captured management token.
	///
	/// The SSH command backgrounds the actual publish_snapshot with nohup so the SSH exec
	/// returns immediately instead of waiting for an HTTP round-trip that can take minutes.
	/// </summary>
	public async Task<(bool Success, string SnapshotUrl, string ErrorMessage)> PublishSnapshotAsync(string tenantId, string instanceId, string hostname, int sshPort, string? managementToken)
	{
		if (_sshFileService is null)
			return (false, "", "SSH service not available");

		if (string.IsNullOrEmpty(hostname))
			return (false, "", "Instance hostname not available");

		try
		{
			var controlPlaneUrl = GetBaseUrl();
			if (string.IsNullOrEmpty(controlPlaneUrl))
				return (false, "", "Control plane URL not configured");

			_logger?.LogInformation("Publishing snapshot for {TenantId}: running publish_snapshot() on {Host}:{Port}",
				tenantId, hostname, sshPort);

			// Pass CP_URL / CP_TENANT_ID / CP_MGMT_TOKEN in via env so the real values
			// are in the same process as publish_snapshot.
			var envVars = $"export CP_URL={ShellQuote(controlPlaneUrl)}\n" +
						  $"export CP_TENANT_ID={ShellQuote(tenantId)}\n" +
						  $"export CP_MGMT_TOKEN={ShellQuote(managementToken)}\n";
			// Base64 keeps the whole export block free of quotes and newlines, so it fits inside
			// the single-quoted bash -c string below; base64 output has no single quote.
			var base64Env = Convert.ToBase64String(Encoding.UTF8.GetBytes(envVars));

			// Background: eval env exports, source the instance's bash functions, then
			// call publish_snapshot. nohup + background so SSH exec returns in ms, not minutes.
			var publishCmd = $"nohup bash -c 'eval \"$(echo {base64Env} | base64 -d)\" && " +
							 "source /lib/startup-functions.sh && publish_snapshot' " +
							 "> /tmp/publish-snapshot.log 2>&1 &";

			// The Provisioning retry profile is used since the instance may still be booting;
			// because the command runs in the background, success only means it was launched, not
			// that publishing worked.
			var (ok, _, err) = await _sshFileService.ExecuteCommandAsync(
				instanceId, hostname, publishCmd, sshPort,
				retryProfile: RetryProfile.Provisioning);

			if (!ok)
				return (false, "", $"Failed to start publish_snapshot on instance: {err}");

			_logger?.LogInformation("publish_snapshot() launched on instance for {TenantId}", tenantId);

			// Status: pending; caller polls GetSnapshotStatusAsync.
			return (true, "pending", "");
		}
		catch (Exception ex)
		{
			_logger?.LogError(ex, "Snapshot publish threw for {TenantId}", tenantId);
			return (false, "", ex.Message);
		}
	}

	private static string ShellQuote(string? value)
		=> "'" + (value ?? "").Replace("'", "'\"'\"'") + "'";

	/// <summary>
	/// Gets the current snapshot state for a Cluster.
	/// </summary>
	public async Task<SnapshotStatusDto?> GetSnapshotStatusAsync(string tenantId, CancellationToken ct = default)
	{
		var baseUrl = GetBaseUrl();
		if (baseUrl is null) return null;

		try
		{
			// This path is /tenant/{id}/snapshot/status, not under /management like the other
			// calls.
			return await GetAuthenticatedAsync<SnapshotStatusDto>($"{baseUrl}/tenant/{tenantId}/snapshot/status", ct);
		}
		catch (Exception ex)
		{
			// Non-critical: snapshot status is informational — a failure here should never block the UI.
			_logger?.LogWarning(ex, "Failed to get snapshot status for {TenantId}", tenantId);
			return null;
		}
	}

	/// <summary>
	/// Gets the cluster configuration JSON from the CP (returns null if not set).
	/// </summary>
	public async Task<string?> GetClusterConfigJsonAsync(string tenantId, CancellationToken ct = default)
	{
		var baseUrl = GetBaseUrl();
		if (baseUrl is null) return null;

		try
		{
			using var request = await CreateAuthenticatedRequestAsync(HttpMethod.Get, $"{baseUrl}/management/tenants/{tenantId}/config");
			using var response = await _httpClient.SendAsync(request, ct);
			if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.ServiceUnavailable)
			{
				AuthenticationRequired?.Invoke(this, EventArgs.Empty);
				return null;
			}
			response.EnsureSuccessStatusCode();
			// The body is returned as raw text with no parsing, so invalid JSON from the server
			// passes straight through to the caller.
			return await response.Content.ReadAsStringAsync(ct);
		}
		catch (Exception ex)
		{
			_logger?.LogError(ex, "Failed to get config for cluster {TenantId}", tenantId);
			return null;
		}
	}

	/// <summary>
	/// Saves the cluster configuration JSON to the CP.
	/// </summary>
	public async Task<bool> SaveClusterConfigJsonAsync(string tenantId, string configJson, CancellationToken ct = default)
	{
		var baseUrl = GetBaseUrl();
		if (baseUrl is null) return false;

		try
		{
			using var request = await CreateAuthenticatedRequestAsync(
				HttpMethod.Put,
				$"{baseUrl}/management/tenants/{tenantId}/config");
			// The JSON is sent as given, without checking it, so a bad document is rejected only
			// by the server and shows up as false.
			request.Content = new StringContent(configJson, Encoding.UTF8, "application/json");

			var response = await _httpClient.SendAsync(request, ct);
			return response.IsSuccessStatusCode;
		}
		catch (Exception ex)
		{
			_logger?.LogError(ex, "Failed to save config for cluster {TenantId}", tenantId);
			return false;
		}
	}

}
