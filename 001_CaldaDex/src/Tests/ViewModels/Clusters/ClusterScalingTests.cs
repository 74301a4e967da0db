/*
 * Tests the cluster detail view model against an in-memory control plane. FakeControlPlane is an
 * HttpMessageHandler placed under a real ControlPlaneApiService: it checks the token that the
 * service reads from a proxy vault, records each PUT body and folds it into one tenant, and
 * answers GETs from that tenant. A test changes the view model, waits for the expected number of
 * PUTs, and then builds a fresh view model from GETs to confirm what was stored. Limit changes are
 * saved after a delay, so waits count PUTs instead of awaiting a call.
 */
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using CaldaDex.Models.Access;
using CaldaDex.Models.App;
using CaldaDex.Models.ControlPlane;
using CaldaDex.Services.ControlPlane;
using CaldaDex.Services.Storage;
using CaldaDex.ViewModels;

namespace CaldaDex.Tests.ViewModels.Clusters;

public class ClusterScalingTests
{
    [AvaloniaFact]
    public async Task Worker_Can_Be_Added_Only_In_Manual_Mode_With_A_Completed_Snapshot()
    {
        // The snapshot starts as still uploading, so AddWorker must stay disabled until a refresh
        // reads it as completed.
        var cp = new FakeControlPlane { SnapshotState = "uploading" };
        var cluster = new ClusterDetailViewModel((await cp.Service.GetClustersAsync()).Single(), cp.Service);

        await cluster.RefreshSnapshotStatusAsync();
        Assert.False(cluster.AddWorkerCommand.CanExecute(null));

        cp.SnapshotState = "completed";
        await cluster.RefreshSnapshotStatusAsync();
        Assert.True(cluster.AddWorkerCommand.CanExecute(null));

        // Auto-scale mode disables AddWorker even though the snapshot is completed.
        await cluster.ToggleScalingModeCommand.ExecuteAsync(null);
        Assert.True(cluster.IsAutoScaleMode);
        Assert.False(cluster.AddWorkerCommand.CanExecute(null));
    }

    [AvaloniaFact]
    public async Task Scaling_Mode_Is_Sent_And_Read_Back()
    {
        var cp = new FakeControlPlane();
        var cluster = new ClusterDetailViewModel((await cp.Service.GetClustersAsync()).Single(), cp.Service);
        Assert.True(cluster.IsManualMode);

        await cluster.ToggleScalingModeCommand.ExecuteAsync(null);
        // 1 is auto-scale and 0 is manual, as the later read-backs pair them with IsAutoScaleMode
        // and IsManualMode.
        Assert.Equal(1, (int)cp.LastPut!["scalingMode"]!);
        Assert.True((await cp.ReloadAsync()).IsAutoScaleMode);

        // A limit change is saved 1.5 s later with the mode and the limits.
        cluster.MaxInstances = 7;
        await cp.WaitForPutsAsync(2);
        Assert.Equal(1, (int)cp.LastPut!["scalingMode"]!);
        var reloaded = await cp.ReloadAsync();
        Assert.True(reloaded.IsAutoScaleMode);
        Assert.Equal(7, reloaded.MaxInstances);

        // A change made just before switching back to Manual is saved after the switch: it keeps
        // the cluster in Manual.
        cluster.MaxInstances = 4;
        await cluster.ToggleScalingModeCommand.ExecuteAsync(null);
        // Count 4: the toggle's own PUT is the third, the delayed limit save is the fourth, and
        // that last body carries 0.
        await cp.WaitForPutsAsync(4);
        Assert.Equal(0, (int)cp.LastPut!["scalingMode"]!);
        Assert.True((await cp.ReloadAsync()).IsManualMode);
    }

    [Fact]
    public void Ssh_Command_Uses_The_Host_Port_Mapped_To_Container_Port_22()
    {
        // Port mapping keys are container ports as strings; the "22" entry gives host port 41022,
        // and the "api" entry plays no part in the command.
        var worker = new ClusterWorkerViewModel(new WorkerDto
        {
            WorkerId = "w1",
            Ip = "127.0.0.1",
            PortMappings = new Dictionary<string, int> { ["api"] = 41080, ["22"] = 41022 },
        });

        Assert.Equal("ssh root@127.0.0.1 -p 41022", worker.SshConnectionString);
    }

    /// <summary>
    /// One tenant on an in-memory control plane behind ControlPlaneApiService: the management
    /// token from the vault is required, PUT bodies are merged (scaling{} becomes autoscaleConfig).
    /// </summary>
    private sealed class FakeControlPlane : HttpMessageHandler
    {
        private const string Token = "management-token";
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
        private readonly List<JsonObject> _puts = new();
        /// <summary>
        /// The single tenant, with id alpha, active and in manual mode (ScalingMode 0). PUTs change
        /// it and GETs of /management/tenants return it.
        /// </summary>
        private readonly ClusterDto _tenant = new() { TenantId = "alpha", IsActive = true, ScalingMode = 0 };

        public string SnapshotState { get; set; } = "completed";
        public ControlPlaneApiService Service { get; }

        public JsonObject? LastPut
        {
            // Read under the lock, since a delayed save may record a PUT on another thread while
            // the test is reading.
            get { lock (_puts) return _puts.LastOrDefault(); }
        }

        public FakeControlPlane()
        {
            // DispatchProxy.Create returns an ISecureStorage whose calls all go to Vault.Invoke;
            // the cast back to Vault reaches its Access property.
            var vault = DispatchProxy.Create<ISecureStorage, Vault>();
            ((Vault)(object)vault).Access = new BrileVoAccess { EncodedAccessToken = Token };
            // Passing this handler to HttpClient sends every request from the service into
            // SendAsync below.
            Service = new ControlPlaneApiService(new CpSettings(), vault, new HttpClient(this));
        }

        public async Task<ClusterDetailViewModel> ReloadAsync()
            => new((await Service.GetClustersAsync()).Single(), Service);

        public async Task WaitForPutsAsync(int count)
        {
            // Polls every 50 ms for up to 100 tries, about 5 s, which covers the 1.5 s save delay.
            // The count must then match exactly, so an extra PUT also fails.
            for (var i = 0; i < 100 && LastPutCount() < count; i++)
                await Task.Delay(50);
            Assert.Equal(count, LastPutCount());
        }

        private int LastPutCount()
        {
            lock (_puts) return _puts.Count;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Every request, GET or PUT, must carry the vault's token in the brilevo header, or it
            // gets 401.
            if (!request.Headers.TryGetValues("brilevo", out var token) || token.Single() != Token)
                return new HttpResponseMessage(HttpStatusCode.Unauthorized);

            var path = request.RequestUri!.AbsolutePath;
            if (request.Method == HttpMethod.Put && path == "/management/tenants/alpha")
            {
                var body = JsonNode.Parse(await request.Content!.ReadAsStringAsync(ct))!.AsObject();
                lock (_puts)
                {
                    _puts.Add(body);
                    // Only fields present in the body change the tenant, so a PUT without
                    // scalingMode keeps the current mode.
                    if (body["scalingMode"] is { } mode) _tenant.ScalingMode = (int)mode;
                    if (body["scaling"] is { } scaling) _tenant.AutoscaleConfig = scaling.Deserialize<AutoscaleConfigDto>(Json);
                }
                return new HttpResponseMessage(HttpStatusCode.OK);
            }

            // Snapshot state in both status answers comes from SnapshotState, so a test can change
            // it between refreshes.
            object? answer = path switch
            {
                "/management/tenants" => new[] { _tenant },
                "/management/tenants/alpha/workers" => Array.Empty<WorkerDto>(),
                "/management/tenants/alpha/status" => new ClusterStatusDto { State = "Active", SnapshotState = SnapshotState },
                "/tenant/alpha/snapshot/status" => new SnapshotStatusDto { State = SnapshotState },
                _ => null
            };
            // Any method other than GET, or a GET to an unlisted path, gets 404.
            if (request.Method != HttpMethod.Get || answer is null)
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            // Serialised under the same lock as the PUT handling, so a GET never sees the tenant
            // halfway through an update.
            lock (_puts)
                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(JsonSerializer.Serialize(answer, answer.GetType(), Json), Encoding.UTF8, "application/json")
                };
        }
    }

    private sealed class CpSettings : IAppSettingsService
    {
        public AppSettings Settings { get; } = new() { ControlPlaneUrl = "http://cp.test" };
        public bool IsLoaded => true;
        public Task LoadAsync() => Task.CompletedTask;
        public Task ReloadAsync() => Task.CompletedTask;
        public void Clear() { }
    }

    /// <summary>The vault holds one management token; nothing else is asked of it.</summary>
    public class Vault : DispatchProxy
    {
        public BrileVoAccess? Access { get; set; }

        /// <summary>
        /// Only FindByServerAndRouteAsync is answered, with Access in a completed task. Any other
        /// call throws NotSupportedException, so a service that asks the vault for something else
        /// makes the test fail.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
            => targetMethod!.Name == nameof(ISecureStorage.FindByServerAndRouteAsync)
                ? Task.FromResult(Access)
                : throw new NotSupportedException(targetMethod.Name);
    }
}
