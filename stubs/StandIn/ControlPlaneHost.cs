// Stands in for the control plane: the server that hosts clusters (tenants) and commands their
// worker machines. It is not rebuilt here; this answers the calls the app makes, under
// /controlplane of this program (CALDADEX_CONTROL_PLANE_URL), with tenants, workers and snapshot
// state in memory and JSON shaped as the app's ControlPlaneDto.cs (camelCase).
//   The /brilevo API for route "infer-host-domain" (BrileVoServer.cs): management access is bought
//   like any service, and issued only for a quote paid on the Stellar ledger stand-in.
//   Every /management and /tenant call but the subdomain check needs header `brilevo: <token>`
//   holding a valid token for that route (401 ProblemDetails otherwise); a caller sees only the
//   tenants registered with its token's client account.
//   GET  /management/subdomains/check/{sub}            -> {available}
//   POST /management/tenants                            registration (the app's payload) -> ClusterDto
//   GET  /management/tenants                            -> [ClusterDto]
//   GET|PUT|DELETE /management/tenants/{id}             PUT merges a partial body into the tenant
//   GET|PUT /management/tenants/{id}/config             the root document (appsettings.json), PUT echoes it
//   GET|POST /management/tenants/{id}/workers, DELETE .../workers/{workerId}
//   GET  /management/tenants/{id}/status                -> ClusterStatusDto
//   GET  /management/workers                            -> [workerId] of every tenant
//   GET  /tenant/{id}/snapshot/status                   -> SnapshotStatusDto
//   POST /tenant/{id}/snapshot                          starts (again) the snapshot upload -> 202; the SSH
//                                                       host's publish_snapshot calls it (stubs/ssh/startup-functions.sh)
// A worker is this machine's SSH stand-in: ip 127.0.0.1, port mapping "22" (its container port) = env SSH_PORT (2222).
// Registration adopts the instance being upgraded as the first worker (its Vast id as workerId): the
// newest running instance of the providerApiKey's account started from the snapshotId image
// (VastHost). The snapshot upload completes SnapshotUploadTime after publish_snapshot starts it; a
// worker can be added once the snapshot is complete and is TLS-ready WorkerTlsTime after that.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>
/// Keeps each tenant's ClusterDto as a JsonObject in a static dictionary keyed by subdomain.
/// WithTenant runs each per-tenant handler: it looks the tenant up, compares its stellarAddress
/// with the client account the endpoint filter stored in HttpContext.Items, and holds a lock on
/// that tenant while the handler runs. Snapshot state and worker TLS readiness are not stored but
/// worked out from timestamps on each read. Progress divides the time since SnapshotStartedAt by
/// SnapshotUploadTime, clamped to 0..1, so 15 seconds after publish_snapshot the status is
/// uploading with 12 of 24 files.
/// </summary>
public static class ControlPlaneHost
{
    private const string BasePath = "/controlplane";
    private const string ManagementRouteId = "infer-host-domain";
    private const long SnapshotTotalBytes = 3L * 1024 * 1024 * 1024;
    private const int SnapshotTotalFiles = 24;
    private static readonly TimeSpan SnapshotUploadTime = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan WorkerTlsTime = TimeSpan.FromSeconds(5);

    /// <summary>Members of ClusterDto a PUT may change, by the names the app sends them under.</summary>
    private static readonly Dictionary<string, string> MergeableMembers = new()
    {
        ["isActive"] = "isActive",
        ["scalingMode"] = "scalingMode",
        ["templateId"] = "templateId",
        ["searchCriteria"] = "searchCriteria",
        ["autoscaleConfig"] = "autoscaleConfig",
        ["scaling"] = "autoscaleConfig",
        ["loadUnitName"] = "loadUnitName",
        ["publishToMarketplace"] = "publishToMarketplace",
        ["marketplaceName"] = "marketplaceName",
        ["marketplaceDescription"] = "marketplaceDescription"
    };

    private static readonly Regex SubdomainPattern = new("^[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?$");

    private static readonly int SshPort = int.Parse(Environment.GetEnvironmentVariable("SSH_PORT") ?? "2222");

    private static readonly ConcurrentDictionary<string, Tenant> Tenants = new();
    private static int _nextWorkerId = 900000;

    /// <summary>Tenants registered or updated with publishToMarketplace true: their cluster and root document.</summary>
    public static IEnumerable<(JsonObject Cluster, JsonNode? Config)> MarketplaceTenants =>
        Tenants.Values.Where(t => t.Cluster["publishToMarketplace"]?.GetValue<bool>() == true)
            .OrderBy(t => t.Id).Select(t => (t.Cluster, t.Config));

    public const string Path = BasePath;

    public static readonly BrileVoServer BrileVo = new("control-plane", """
        {
          "BrileVoProxy": {
            "Global": { "QuoteValidityDuration": "00:15:00" },
            "Clusters": {
              "management": { "Destinations": { "standin": { "Address": "standin:management" } } }
            },
            "Routes": {
              "infer-host-domain": {
                "RouteId": "infer-host-domain",
                "ClusterId": "management",
                "Match": { "Path": "/management/{**rest}" },
                "Metadata": { "Name": "Cluster hosting", "Description": "Cluster hosting management", "PublicPath": "/management", "Quote0Name": "Monthly", "Quote1Name": "Annual" },
                "Quotes": [
                  {
                    "ServerFundsRecipient": "",
                    "Currency": 0,
                    "PricingStrategy": { "Type": "Basic", "Duration": 2592000, "MicroUnitPrice": 25000000 },
                    "RateLimiterStrategies": [ { "$type": "CallRate", "MaxCalls": 600, "WindowSeconds": 60 } ]
                  },
                  {
                    "ServerFundsRecipient": "",
                    "Currency": 0,
                    "PricingStrategy": { "Type": "Basic", "Duration": 31536000, "MicroUnitPrice": 250000000 },
                    "RateLimiterStrategies": [ { "$type": "CallRate", "MaxCalls": 600, "WindowSeconds": 60 } ]
                  }
                ]
              }
            }
          }
        }
        """);

    private sealed class Tenant
    {
        public required JsonObject Cluster;
        public JsonNode? Config;
        public DateTimeOffset? SnapshotStartedAt;
        public readonly List<JsonObject> Workers = new();

        public string Id => Cluster["tenantId"]!.GetValue<string>();
        public string Owner => Cluster["stellarAddress"]!.GetValue<string>();
    }

    public static void Map(WebApplication app)
    {
        var root = app.MapGroup(BasePath);
        BrileVo.Map(root);

        root.MapGet("/management/subdomains/check/{sub}", (string sub) =>
            BrileVoServer.Json(new JsonObject { ["available"] = SubdomainPattern.IsMatch(sub) && !Tenants.ContainsKey(sub) }));

        var authorized = root.MapGroup("");
        authorized.AddEndpointFilter(async (context, next) =>
        {
            var (grant, error) = BrileVo.ValidateToken(context.HttpContext.Request.Headers["brilevo"].FirstOrDefault(), ManagementRouteId);
            if (grant == null)
                return BrileVoServer.Problem(error!, StatusCodes.Status401Unauthorized, "Access refused");
            context.HttpContext.Items["clientAccount"] = BrileVoServer.Text(grant["clientAccount"]);
            return await next(context);
        });

        authorized.MapPost("/management/tenants", async (HttpContext context) =>
        {
            var body = await BrileVoServer.ReadObjectAsync(context.Request);
            var subdomain = BrileVoServer.Text(body?["subdomain"]);
            if (subdomain == null || !SubdomainPattern.IsMatch(subdomain))
                return Refused("subdomain must be a lower-case DNS label.");

            var autoScale = body!["autoScale"] as JsonObject;
            var tenant = new Tenant
            {
                Cluster = new JsonObject
                {
                    ["tenantId"] = subdomain,
                    ["stellarAddress"] = ClientAccount(context),
                    ["isActive"] = true,
                    ["scalingMode"] = body["scalingMode"]?.DeepClone() ?? 0,
                    ["templateId"] = null,
                    ["searchCriteria"] = body["searchCriteria"]?.DeepClone(),
                    ["autoscaleConfig"] = autoScale == null ? null : new JsonObject
                    {
                        ["minInstances"] = autoScale["minClients"]?.DeepClone() ?? 0,
                        ["maxInstances"] = autoScale["maxClients"]?.DeepClone() ?? 3,
                        ["idleTimeoutMinutes"] = 10,
                        ["maxLoad"] = autoScale["backlogPerClient"]?.DeepClone() ?? 5
                    },
                    ["loadUnitName"] = body["loadUnitName"]?.DeepClone(),
                    ["publishToMarketplace"] = body["publishToMarketplace"]?.DeepClone() ?? false,
                    ["marketplaceName"] = body["marketplaceName"]?.DeepClone(),
                    ["marketplaceDescription"] = body["marketplaceDescription"]?.DeepClone(),
                    ["createdAt"] = DateTimeOffset.UtcNow
                },
                Config = ParseOrNull(BrileVoServer.Text(body["devAppSettings"]))
            };
            if (VastHost.NewestRunningInstance(BrileVoServer.Text(body["providerApiKey"]), BrileVoServer.Text(body["snapshotId"])) is { } instanceId)
            {
                var ports = (body["portMappings"] as JsonObject)?.DeepClone().AsObject() ?? new JsonObject();
                ports["22"] = SshPort;
                tenant.Workers.Add(NewWorker(tenant, instanceId.ToString(), ports));
            }
            if (!Tenants.TryAdd(subdomain, tenant))
                return Refused($"{subdomain} is already taken.", StatusCodes.Status409Conflict);
            return Results.Text(tenant.Cluster.ToJsonString(), "application/json", statusCode: StatusCodes.Status201Created);
        });

        authorized.MapGet("/management/tenants", (HttpContext context) =>
            BrileVoServer.Json(new JsonArray(Tenants.Values.Where(t => t.Owner == ClientAccount(context))
                .OrderBy(t => t.Id).Select(t => t.Cluster.DeepClone()).ToArray())));

        authorized.MapGet("/management/tenants/{id}", (HttpContext context, string id) =>
            WithTenant(context, id, tenant => BrileVoServer.Json(tenant.Cluster)));

        authorized.MapPut("/management/tenants/{id}", async (HttpContext context, string id) =>
        {
            var body = await BrileVoServer.ReadObjectAsync(context.Request);
            if (body == null)
                return Refused("The body is not a JSON object.");
            return WithTenant(context, id, tenant =>
            {
                foreach (var (name, value) in body)
                    if (MergeableMembers.TryGetValue(name, out var member))
                        tenant.Cluster[member] = Merged(tenant.Cluster[member], value);
                return BrileVoServer.Json(tenant.Cluster);
            });
        });

        authorized.MapDelete("/management/tenants/{id}", (HttpContext context, string id) =>
            WithTenant(context, id, tenant =>
            {
                Tenants.TryRemove(tenant.Id, out _);
                return Results.NoContent();
            }));

        authorized.MapGet("/management/tenants/{id}/config", (HttpContext context, string id) =>
            WithTenant(context, id, tenant => tenant.Config == null
                ? Refused($"{id} has no configuration yet.", StatusCodes.Status404NotFound)
                : BrileVoServer.Json(tenant.Config)));

        authorized.MapPut("/management/tenants/{id}/config", async (HttpContext context, string id) =>
        {
            using var reader = new StreamReader(context.Request.Body);
            var document = ParseOrNull(await reader.ReadToEndAsync());
            if (document is not JsonObject)
                return Refused("The configuration is not a JSON object.");
            return WithTenant(context, id, tenant =>
            {
                tenant.Config = document;
                return BrileVoServer.Json(document);
            });
        });

        authorized.MapGet("/management/tenants/{id}/workers", (HttpContext context, string id) =>
            WithTenant(context, id, tenant => BrileVoServer.Json(new JsonArray(tenant.Workers.Select(Worker).ToArray()))));

        authorized.MapPost("/management/tenants/{id}/workers", (HttpContext context, string id) =>
            WithTenant(context, id, tenant =>
            {
                if (SnapshotState(tenant) != "completed")
                    return Refused($"{id} has no completed snapshot to start a worker from.", StatusCodes.Status409Conflict);
                var worker = NewWorker(tenant, Interlocked.Increment(ref _nextWorkerId).ToString(), new JsonObject { ["22"] = SshPort });
                lock (tenant.Workers)
                    tenant.Workers.Add(worker);
                return Results.Text(Worker(worker).ToJsonString(), "application/json", statusCode: StatusCodes.Status201Created);
            }));

        authorized.MapDelete("/management/tenants/{id}/workers/{workerId}", (HttpContext context, string id, string workerId) =>
            WithTenant(context, id, tenant =>
            {
                lock (tenant.Workers)
                    return tenant.Workers.RemoveAll(w => w["workerId"]!.GetValue<string>() == workerId) > 0
                        ? Results.NoContent()
                        : Refused($"{id} has no worker {workerId}.", StatusCodes.Status404NotFound);
            }));

        authorized.MapGet("/management/tenants/{id}/status", (HttpContext context, string id) =>
            WithTenant(context, id, tenant =>
            {
                var workers = tenant.Workers.Select(Worker).ToList();
                var snapshotState = SnapshotState(tenant);
                return BrileVoServer.Json(new JsonObject
                {
                    ["state"] = snapshotState == "uploading" ? "Publishing"
                        : tenant.Cluster["isActive"]?.GetValue<bool>() == true ? "Active" : "Inactive",
                    ["workerCount"] = workers.Count,
                    ["readyWorkerCount"] = workers.Count(w => w["tlsReady"]!.GetValue<bool>()),
                    ["managedInstances"] = new JsonArray(),
                    ["snapshotState"] = snapshotState,
                    ["snapshotPublishedAt"] = snapshotState == "completed" ? tenant.SnapshotStartedAt + SnapshotUploadTime : null
                });
            }));

        authorized.MapGet("/management/workers", () =>
            BrileVoServer.Json(new JsonArray(Tenants.Values.SelectMany(t => t.Workers)
                .Select(w => (JsonNode)w["workerId"]!.GetValue<string>()).ToArray())));

        authorized.MapGet("/tenant/{id}/snapshot/status", (HttpContext context, string id) =>
            WithTenant(context, id, tenant =>
            {
                var state = SnapshotState(tenant);
                var progress = Progress(tenant);
                return BrileVoServer.Json(new JsonObject
                {
                    ["state"] = state,
                    ["filesUploaded"] = (int)(SnapshotTotalFiles * progress),
                    ["bytesUploaded"] = (long)(SnapshotTotalBytes * progress),
                    ["totalFiles"] = state == "none" ? 0 : SnapshotTotalFiles,
                    ["totalBytes"] = state == "none" ? 0 : SnapshotTotalBytes,
                    ["startedAt"] = tenant.SnapshotStartedAt,
                    ["completedAt"] = state == "completed" ? tenant.SnapshotStartedAt + SnapshotUploadTime : null,
                    ["errorMessage"] = null
                });
            }));

        authorized.MapPost("/tenant/{id}/snapshot", (HttpContext context, string id) =>
            WithTenant(context, id, tenant =>
            {
                tenant.SnapshotStartedAt = DateTimeOffset.UtcNow;
                return Results.Accepted();
            }));
    }

    private static JsonObject NewWorker(Tenant tenant, string workerId, JsonObject portMappings) => new()
    {
        ["tenantId"] = tenant.Id,
        ["workerId"] = workerId,
        ["ip"] = "127.0.0.1",
        ["portMappings"] = portMappings,
        ["dnsHash"] = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4)),
        ["registeredAt"] = DateTimeOffset.UtcNow,
        ["lastRequestAt"] = null,
        ["activeConnections"] = 0
    };

    private static string? ClientAccount(HttpContext context) => context.Items["clientAccount"] as string;

    /// <summary>The caller's tenant, or 404 for a tenant that is not there or not the caller's.</summary>
    private static IResult WithTenant(HttpContext context, string id, Func<Tenant, IResult> action)
    {
        if (!Tenants.TryGetValue(id, out var tenant) || tenant.Owner != ClientAccount(context))
            return Refused($"No tenant {id}.", StatusCodes.Status404NotFound);
        lock (tenant)
            return action(tenant);
    }

    private static JsonNode Worker(JsonObject worker)
    {
        var view = worker.DeepClone().AsObject();
        view["tlsReady"] = DateTimeOffset.UtcNow - worker["registeredAt"]!.GetValue<DateTimeOffset>() >= WorkerTlsTime;
        return view;
    }

    private static double Progress(Tenant tenant) => tenant.SnapshotStartedAt is { } started
        ? Math.Clamp((DateTimeOffset.UtcNow - started) / SnapshotUploadTime, 0, 1)
        : 0;

    private static string SnapshotState(Tenant tenant) =>
        tenant.SnapshotStartedAt == null ? "none" : Progress(tenant) >= 1 ? "completed" : "uploading";

    /// <summary>A partial object merged member by member into the current one; anything else replaces it.</summary>
    private static JsonNode? Merged(JsonNode? current, JsonNode? update)
    {
        if (current is not JsonObject currentObject || update is not JsonObject updateObject)
            return update?.DeepClone();
        var merged = currentObject.DeepClone().AsObject();
        foreach (var (name, value) in updateObject)
            merged[name] = Merged(merged[name], value);
        return merged;
    }

    private static JsonNode? ParseOrNull(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            return JsonNode.Parse(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static IResult Refused(string detail, int status = StatusCodes.Status400BadRequest) =>
        BrileVoServer.Problem(detail, status, "Request refused");
}
