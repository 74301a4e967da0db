// Stands in for the Vast.ai REST API (https://console.vast.ai; the app reads CALDADEX_VAST_URL first,
// the client appends api/v0/...):
//   PUT    /api/v0/search/asks/         {"q": {FIELD: {OP: VALUE}, "order": [[FIELD, "asc"|"desc"]], "type", "limit"}}
//                                       -> {"offers": [...]}; OP is eq, neq, gt, gte, lt, lte, in, notin
//   PUT    /api/v0/asks/{id}/           rent an offer {"image", "disk", "env", "runtype", "onstart", "label"}
//                                       -> {"success", "new_contract"}
//   GET    /api/v0/instances/           -> {"instances": [...]}
//   GET    /api/v0/instances/{id}/      -> {"instances": {...}}
//   PUT    /api/v0/instances/{id}/      {"state": "running"|"stopped"} -> {"success"}
//   DELETE /api/v0/instances/{id}/      -> {"success"}
//   POST   /api/v0/instances/{id}/ssh/  {"ssh_key"} -> {"success", "msg"}
//   POST   /api/v0/auth/apikeys/        {"name", "permissions"} -> {"success", "id", "key"} (the upgrade wizard's
//                                       restricted key; this stand-in accepts it from then on)
// Its own small set of machines (offers), filtered, sorted and limited by the query. Renting one takes the
// offer off the market until the instance is destroyed; the instance is "loading" for a few seconds, then
// "running", and reports the stand-in SSH host (stubs/ssh/: ssh_host 127.0.0.1, ssh_port SSH_PORT or 2222),
// public_ipaddr 127.0.0.1, ports 22/tcp and 80/tcp (80 answered by this program's port) and image_uuid = the
// image the rent asked for. Attaching a key appends it to the SSH host's authorized_keys
// (CALDADEX_SSH_AUTHORIZED_KEYS, else $CALDADEX_STANDIN_ROOT/authorized_keys, root /var/lib/caldadex-standin).
// Every instance is the same SSH host. The one account's key is KnownKey (Authorization: Bearer, or
// ?api_key=); any other key is refused with 401 on every route. Fractional fields are written with a
// decimal point, as Vast's Python JSON does. State lives in memory.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public static class VastHost
{
    public const string KnownKey = "949931f71cccfd8bdd2836a761d64a45d3454e28df60713d88382cfa80fc0a72";

    /// <summary>
    /// The delays are fixed: a new rental reports loading for exactly five seconds, a restart three
    /// and a stop two, while on Vast.ai these times depend on the image pull and the host.
    /// </summary>
    private static readonly TimeSpan CreateTime = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan RestartTime = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan StopTime = TimeSpan.FromSeconds(2);

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = null,
        Converters = { new PointDoubleConverter() }
    };

    private static readonly object Gate = new();
    private static readonly HashSet<string> Keys = [KnownKey];
    private static readonly Dictionary<int, Rental> Rentals = new();
    private static int _nextInstanceId = 21_400_000;
    private static int _nextKeyId = 880_000;

    private static readonly List<Dictionary<string, object>> Machines =
    [
        Machine(9_100_101, 31_001, "RTX 4090", 1, 24_564, 890, 12.4, "550.54.14", "AMD EPYC 7B13", 16.0, 64_388, 180.5, 0.352, 0.9952, "Texas, US", 861.2, 742.6, 82.1),
        Machine(9_100_102, 31_002, "RTX 4090", 2, 24_564, 890, 12.4, "550.54.14", "AMD Ryzen 9 7950X", 32.0, 128_777, 450.0, 0.689, 0.9981, "Ontario, CA", 952.7, 903.4, 164.8),
        Machine(9_100_103, 31_003, "RTX 3090", 1, 24_576, 860, 12.2, "535.104.05", "Intel Xeon E5-2680 v4", 12.0, 48_291, 120.0, 0.187, 0.9874, "Quebec, CA", 524.3, 611.0, 35.6),
        Machine(9_100_104, 31_004, "RTX A6000", 1, 49_140, 860, 12.2, "535.129.03", "AMD EPYC 7543", 14.0, 96_583, 300.0, 0.452, 0.9963, "Hesse, DE", 910.8, 880.5, 38.9),
        Machine(9_100_105, 31_005, "A100 SXM4", 1, 81_920, 800, 12.4, "550.90.07", "AMD EPYC 7742", 30.0, 257_555, 800.0, 1.102, 0.9991, "Utah, US", 2_411.9, 2_188.2, 62.3),
        Machine(9_100_106, 31_006, "H100 SXM", 1, 81_559, 900, 12.6, "560.35.03", "Intel Xeon Platinum 8480+", 26.0, 232_000, 1_000.0, 2.349, 0.9996, "Virginia, US", 5_102.4, 4_870.1, 98.7),
        Machine(9_100_107, 31_007, "L40S", 1, 46_068, 890, 12.4, "550.54.15", "AMD EPYC 9354", 16.0, 128_777, 500.0, 0.787, 0.9938, "North Holland, NL", 1_204.6, 1_150.8, 91.4),
        Machine(9_100_108, 31_008, "RTX 3060", 1, 12_288, 860, 12.2, "535.104.05", "Intel Core i7-9700K", 8.0, 32_099, 80.0, 0.068, 0.9312, "Mazovia, PL", 212.7, 305.2, 19.8, verified: false),
        Machine(9_100_109, 31_009, "Tesla V100", 1, 16_384, 700, 12.2, "535.161.07", "Intel Xeon Gold 6148", 10.0, 64_388, 150.0, 0.214, 0.9857, "Washington, US", 421.0, 956.3, 24.5),
        Machine(9_100_110, 31_010, "A10", 1, 23_028, 860, 12.4, "550.54.14", "AMD EPYC 7R32", 8.0, 32_099, 100.0, 0.289, 0.9905, "Oregon, US", 388.6, 1_721.4, 22.6, staticIp: false),
        Machine(9_100_111, 31_011, "RTX 4080", 1, 16_376, 890, 12.4, "550.78", "AMD Ryzen 7 7700X", 16.0, 64_388, 200.0, 0.221, 0.9921, "Stockholm, SE", 640.1, 830.9, 44.9, rented: true),
        Machine(9_100_112, 31_012, "A100 PCIE", 4, 40_960, 800, 12.2, "535.183.01", "AMD EPYC 7513", 64.0, 515_110, 1_500.0, 3.128, 0.9978, "Texas, US", 1_843.3, 1_609.7, 241.8),
    ];

    public static void Map(WebApplication app)
    {
        app.MapPut("/api/v0/search/asks", async (HttpRequest request) =>
        {
            if (!Authorized(request)) return BadKey();
            var body = await ReadBody(request);
            var q = body?["q"] as JsonObject ?? body ?? new JsonObject();

            var type = q["type"]?.GetValue<string>() ?? "on-demand";
            if (type is not ("on-demand" or "bid" or "reserved"))
                return Error(400, "invalid_args", $"Invalid type: {type}");

            List<Dictionary<string, object>> offers;
            lock (Gate)
                offers = Machines.Select(Offer).Where(o => q.All(c => Matches(o, c.Key, c.Value))).ToList();

            IOrderedEnumerable<Dictionary<string, object>>? sorted = null;
            var order = q["order"] as JsonArray ?? [new JsonArray("score", "desc")];
            foreach (var clause in order.OfType<JsonArray>())
            {
                var field = clause[0]?.GetValue<string>() ?? "score";
                var descending = clause.Count > 1 && clause[1]?.GetValue<string>() is "desc" or "-";
                Func<Dictionary<string, object>, object?> key = o => o.GetValueOrDefault(field);
                sorted = sorted == null
                    ? descending ? offers.OrderByDescending(key, Comparer) : offers.OrderBy(key, Comparer)
                    : descending ? sorted.ThenByDescending(key, Comparer) : sorted.ThenBy(key, Comparer);
            }

            IEnumerable<Dictionary<string, object>> result = sorted ?? (IEnumerable<Dictionary<string, object>>)offers;
            if (q["limit"] is JsonValue limit && limit.TryGetValue<int>(out var count))
                result = result.Take(Math.Max(count, 0));

            return Results.Json(new { offers = result.ToList() }, Json);
        });

        app.MapPut("/api/v0/asks/{id:int}", async (int id, HttpRequest request) =>
        {
            if (!Authorized(request)) return BadKey();
            var body = await ReadBody(request) ?? new JsonObject();
            var image = body["image"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(image))
                return Error(400, "invalid_args", "image is required");
            var disk = body["disk"] is JsonValue d && d.TryGetValue<double>(out var gb) ? gb : 10.0;

            lock (Gate)
            {
                var machine = Machines.FirstOrDefault(m => (int)m["id"] == id);
                if (machine == null || (bool)machine["rented"] || !(bool)machine["rentable"])
                    return Error(404, "no_such_ask", $"Instance type by id {id} is not available.");
                if (disk > (double)machine["disk_space"])
                    return Error(400, "invalid_args", $"Requested disk {disk} GB exceeds the {machine["disk_space"]} GB available on the machine.");

                var rental = new Rental
                {
                    Id = _nextInstanceId++,
                    Machine = machine,
                    Image = image,
                    Disk = disk,
                    Env = (body["env"] as JsonObject)?.Select(e => new[] { e.Key, e.Value?.ToString() ?? "" }).ToList() ?? [],
                    Runtype = body["runtype"]?.GetValue<string>() ?? "ssh",
                    Onstart = body["onstart"]?.GetValue<string>() ?? "",
                    Label = body["label"]?.GetValue<string>(),
                    StartDate = DateTimeOffset.UtcNow,
                    IntendedRunning = true,
                    ChangeDoneAt = DateTimeOffset.UtcNow + CreateTime,
                    JupyterToken = RandomNumberGenerator.GetHexString(64, lowercase: true)
                };
                Rentals[rental.Id] = rental;
                machine["rented"] = true;
                return Results.Json(new { success = true, new_contract = rental.Id }, Json);
            }
        });

        app.MapGet("/api/v0/instances", (HttpContext context) =>
        {
            if (!Authorized(context.Request)) return BadKey();
            lock (Gate)
                return Results.Json(new { instances = Rentals.Values.OrderBy(r => r.Id).Select(r => Instance(r, context)).ToList() }, Json);
        });

        app.MapGet("/api/v0/instances/{id:int}", (int id, HttpContext context) =>
        {
            if (!Authorized(context.Request)) return BadKey();
            lock (Gate)
                return Rentals.TryGetValue(id, out var rental)
                    ? Results.Json(new { instances = Instance(rental, context) }, Json)
                    : NoInstance(id);
        });

        app.MapPut("/api/v0/instances/{id:int}", async (int id, HttpRequest request) =>
        {
            if (!Authorized(request)) return BadKey();
            var state = (await ReadBody(request))?["state"]?.GetValue<string>();
            lock (Gate)
            {
                if (!Rentals.TryGetValue(id, out var rental)) return NoInstance(id);
                switch (state)
                {
                    case "running" when !rental.IntendedRunning:
                        rental.IntendedRunning = true;
                        rental.ChangeDoneAt = DateTimeOffset.UtcNow + RestartTime;
                        break;
                    case "stopped" when rental.IntendedRunning:
                        rental.IntendedRunning = false;
                        rental.ChangeDoneAt = DateTimeOffset.UtcNow + StopTime;
                        break;
                    case "running" or "stopped":
                        break;
                    default:
                        return Error(400, "invalid_args", $"Invalid state: {state}");
                }
                return Results.Json(new { success = true }, Json);
            }
        });

        app.MapDelete("/api/v0/instances/{id:int}", (int id, HttpRequest request) =>
        {
            if (!Authorized(request)) return BadKey();
            lock (Gate)
            {
                if (!Rentals.Remove(id, out var rental)) return NoInstance(id);
                rental.Machine["rented"] = false;
                return Results.Json(new { success = true }, Json);
            }
        });

        app.MapPost("/api/v0/instances/{id:int}/ssh", async (int id, HttpRequest request) =>
        {
            if (!Authorized(request)) return BadKey();
            var key = (await ReadBody(request))?["ssh_key"]?.GetValue<string>()?.Trim();
            lock (Gate)
            {
                if (!Rentals.ContainsKey(id)) return NoInstance(id);
                if (string.IsNullOrEmpty(key) || !(key.StartsWith("ssh-") || key.StartsWith("ecdsa-")) || key.Contains('\n'))
                    return Error(400, "invalid_args", "Invalid ssh key.");

                var path = AuthorizedKeysPath();
                var existing = File.Exists(path) ? File.ReadAllLines(path) : [];
                if (existing.Any(line => line.Trim() == key))
                    return Results.Json(new { success = false, msg = "ssh_key already set" }, Json);

                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var needsNewline = existing.Length > 0 && !File.ReadAllText(path).EndsWith('\n');
                File.AppendAllText(path, (needsNewline ? "\n" : "") + key + "\n");
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                return Results.Json(new { success = true, msg = "ssh key added to instance" }, Json);
            }
        });

        app.MapPost("/api/v0/auth/apikeys", async (HttpRequest request) =>
        {
            if (!Authorized(request)) return BadKey();
            var body = await ReadBody(request) ?? new JsonObject();
            // The permissions in the body are only echoed back. The new key is added to Keys and
            // then passes Authorized on every route like KnownKey, whereas Vast.ai limits a key
            // created here to the permissions it names.
            var key = RandomNumberGenerator.GetHexString(64, lowercase: true);
            lock (Gate)
            {
                Keys.Add(key);
                return Results.Json(new
                {
                    success = true,
                    id = _nextKeyId++,
                    key,
                    name = body["name"]?.GetValue<string>() ?? "",
                    permissions = body["permissions"]
                }, Json);
            }
        });
    }

    private static Dictionary<string, object> Machine(int id, int machineId, string gpu, int numGpus, int gpuRamMb,
        int computeCap, double cudaMaxGood, string driver, string cpu, double cores, int cpuRamMb, double diskGb,
        double dphTotal, double reliability, string location, double inetUp, double inetDown, double dlperf,
        bool verified = true, bool staticIp = true, bool rented = false)
    {
        return new Dictionary<string, object>
        {
            ["id"] = id,
            ["ask_contract_id"] = id,
            ["machine_id"] = machineId,
            ["host_id"] = 70_000 + machineId % 1000,
            ["gpu_name"] = gpu,
            ["num_gpus"] = numGpus,
            ["gpu_ram"] = gpuRamMb,
            ["gpu_total_ram"] = gpuRamMb * numGpus,
            ["gpu_arch"] = "nvidia",
            ["gpu_frac"] = 1.0,
            ["compute_cap"] = computeCap,
            ["cuda_max_good"] = cudaMaxGood,
            ["driver_version"] = driver,
            ["cpu_name"] = cpu,
            ["cpu_arch"] = "amd64",
            ["cpu_cores"] = (int)cores * 2,
            ["cpu_cores_effective"] = cores,
            ["cpu_ram"] = cpuRamMb,
            ["disk_space"] = diskGb,
            ["disk_bw"] = 2_150.0,
            ["disk_name"] = "Samsung SSD 980 PRO 2TB",
            ["inet_up"] = inetUp,
            ["inet_down"] = inetDown,
            ["inet_up_cost"] = 0.002,
            ["inet_down_cost"] = 0.002,
            ["dph_base"] = Math.Round(dphTotal - 0.008, 4),
            ["dph_total"] = dphTotal,
            ["storage_cost"] = 0.1,
            ["min_bid"] = Math.Round(dphTotal * 0.6, 4),
            ["max_bid"] = dphTotal,
            ["reliability"] = reliability,
            ["reliability2"] = reliability,
            ["verified"] = verified,
            ["verification"] = verified ? "verified" : "unverified",
            ["rentable"] = true,
            ["rented"] = rented,
            ["external"] = false,
            ["static_ip"] = staticIp,
            ["geolocation"] = location,
            ["direct_port_count"] = 40,
            ["pcie_bw"] = 24.6,
            ["bw_nvlink"] = 0.0,
            ["dlperf"] = dlperf,
            ["dlperf_per_dphtotal"] = Math.Round(dlperf / dphTotal, 2),
            ["score"] = Math.Round(dlperf / dphTotal * reliability, 2),
            ["total_flops"] = Math.Round(dlperf * 1.6, 1),
            ["mobo_name"] = "standin-board",
            ["ubuntu_version"] = "22.04",
            ["hosting_type"] = 0,
            ["duration"] = 2_592_000.0,
            ["start_date"] = 1_735_689_600.0,
            ["end_date"] = 1_798_761_600.0,
            ["os_version"] = "22.04",
        };
    }

    /// <summary>
    /// An offer as listed: the machine's fields (a copy, so a rent after the search doesn't change it).
    /// </summary>
    private static Dictionary<string, object> Offer(Dictionary<string, object> machine) => new(machine);

    private static bool Matches(Dictionary<string, object> offer, string field, JsonNode? condition)
    {
        if (field is "order" or "type" or "limit" or "allocated_storage" or "disable_bundling" || condition == null)
            return true;
        // A field this stand-in's machines don't have doesn't narrow the search.
        if (!offer.TryGetValue(field, out var value))
            return true;

        if (condition is not JsonObject ops)
            return Compare(value, condition) == 0;

        foreach (var (op, operand) in ops)
        {
            if (operand == null) continue;
            var ok = op switch
            {
                "eq" => Compare(value, operand) == 0,
                "neq" => Compare(value, operand) != 0,
                "gt" => Compare(value, operand) > 0,
                "gte" => Compare(value, operand) >= 0,
                "lt" => Compare(value, operand) < 0,
                "lte" => Compare(value, operand) <= 0,
                "in" => operand is JsonArray any && any.Any(o => o != null && Compare(value, o) == 0),
                "notin" or "nin" => operand is not JsonArray none || none.All(o => o == null || Compare(value, o) != 0),
                _ => true
            };
            if (!ok) return false;
        }
        return true;
    }

    /// <summary>
    /// Compares a machine's value with a query value: numbers as numbers, versions ("535.104.05") part by
    /// part, other text without regard to case; null when they can't be compared (never equal).
    /// </summary>
    private static int? Compare(object value, JsonNode operand)
    {
        if (operand is not JsonValue)
            return null;
        var element = operand.GetValue<JsonElement>();
        switch (value)
        {
            case bool b:
                return element.ValueKind is JsonValueKind.True or JsonValueKind.False && element.GetBoolean() == b ? 0 : null;
            case int or long or double:
                var number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                double other;
                if (element.ValueKind == JsonValueKind.Number) other = element.GetDouble();
                else if (element.ValueKind == JsonValueKind.String && double.TryParse(element.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)) other = parsed;
                else return null;
                return number.CompareTo(other);
            case string text when element.ValueKind == JsonValueKind.String:
                var otherText = element.GetString()!;
                return VersionParts(text) is { } a && VersionParts(otherText) is { } b2
                    ? CompareParts(a, b2)
                    : string.Compare(text, otherText, StringComparison.OrdinalIgnoreCase);
            default:
                return null;
        }
    }

    private static int[]? VersionParts(string text)
    {
        var parts = text.Split('.');
        var numbers = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i])) return null;
        return numbers;
    }

    private static int CompareParts(int[] a, int[] b)
    {
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var c = (i < a.Length ? a[i] : 0).CompareTo(i < b.Length ? b[i] : 0);
            if (c != 0) return c;
        }
        return 0;
    }

    private static readonly Comparer<object?> Comparer = Comparer<object?>.Create((x, y) => (x, y) switch
    {
        (null, null) => 0,
        (null, _) => -1,
        (_, null) => 1,
        (string a, string b) => string.Compare(a, b, StringComparison.OrdinalIgnoreCase),
        (bool a, bool b) => a.CompareTo(b),
        _ => Convert.ToDouble(x, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(y, CultureInfo.InvariantCulture))
    });

    private static Dictionary<string, object?> Instance(Rental r, HttpContext context)
    {
        var now = DateTimeOffset.UtcNow;
        var settled = now >= r.ChangeDoneAt;
        var m = r.Machine;
        string actual, cur, next, message;
        if (r.IntendedRunning && settled)
            (actual, cur, next, message) = ("running", "running", "running", $"success, running {r.Image}");
        else if (r.IntendedRunning)
            (actual, cur, next, message) = ("loading", "creating", "running", r.StartedOnce ? "Starting container..." : $"Pulling image {r.Image}...");
        else if (settled)
            (actual, cur, next, message) = ("exited", "stopped", "stopped", "Container stopped.");
        else
            (actual, cur, next, message) = ("running", "running", "stopped", "Stopping container...");
        if (r.IntendedRunning && settled) r.StartedOnce = true;

        var sshPort = SshPort();
        // While running, the utilisation, temperature and usage figures below are constants, and
        // they are zero otherwise. Vast.ai reports values measured on the host instead.
        var running = actual == "running";
        var cpuRamGb = Math.Round((int)m["cpu_ram"] / 1024.0, 1);
        return new Dictionary<string, object?>
        {
            ["id"] = r.Id,
            ["label"] = r.Label,
            ["actual_status"] = actual,
            ["intended_status"] = r.IntendedRunning ? "running" : "stopped",
            ["cur_state"] = cur,
            ["next_state"] = next,
            ["status_msg"] = message,
            ["ssh_host"] = "127.0.0.1",
            ["ssh_port"] = sshPort,
            ["ssh_idx"] = "0",
            ["public_ipaddr"] = "127.0.0.1",
            ["local_ipaddrs"] = "127.0.0.1",
            ["direct_port_start"] = sshPort,
            ["direct_port_end"] = sshPort,
            ["machine_dir_ssh_port"] = sshPort,
            ["template_id"] = null,
            ["template_hash_id"] = null,
            ["image_uuid"] = r.Image,
            ["image_args"] = Array.Empty<string>(),
            ["image_runtype"] = r.Runtype,
            ["onstart"] = r.Onstart,
            ["jupyter_token"] = r.JupyterToken,
            ["extra_env"] = r.Env,
            ["ports"] = running
                ? new Dictionary<string, object>
                {
                    ["22/tcp"] = new[] { new { HostIp = "0.0.0.0", HostPort = sshPort.ToString(CultureInfo.InvariantCulture) } },
                    ["80/tcp"] = new[] { new { HostIp = "0.0.0.0", HostPort = context.Connection.LocalPort.ToString(CultureInfo.InvariantCulture) } }
                }
                : new Dictionary<string, object>(),
            ["machine_id"] = m["machine_id"],
            ["host_id"] = m["host_id"],
            ["gpu_name"] = m["gpu_name"],
            ["num_gpus"] = m["num_gpus"],
            ["gpu_ram"] = m["gpu_ram"],
            ["gpu_totalram"] = m["gpu_total_ram"],
            ["gpu_arch"] = m["gpu_arch"],
            ["compute_cap"] = m["compute_cap"],
            ["cuda_max_good"] = m["cuda_max_good"],
            ["driver_version"] = m["driver_version"],
            ["cpu_name"] = m["cpu_name"],
            ["cpu_cores_effective"] = m["cpu_cores_effective"],
            ["cpu_ram"] = m["cpu_ram"],
            ["geolocation"] = m["geolocation"],
            ["reliability2"] = m["reliability2"],
            ["inet_up"] = m["inet_up"],
            ["inet_down"] = m["inet_down"],
            ["dph_base"] = m["dph_base"],
            ["dph_total"] = m["dph_total"],
            ["disk_space"] = r.Disk,
            ["start_date"] = Math.Round(r.StartDate.ToUnixTimeMilliseconds() / 1000.0, 3),
            ["uptime_mins"] = running ? Math.Round((now - r.StartDate).TotalMinutes, 2) : 0.0,
            ["gpu_util"] = running ? 3.0 : 0.0,
            ["gpu_temp"] = running ? 41.0 : 0.0,
            ["cpu_util"] = running ? 0.6 : 0.0,
            ["mem_usage"] = running ? 0.9 : 0.0,
            ["mem_limit"] = cpuRamGb,
            ["vmem_usage"] = running ? 0.4 : 0.0,
            ["disk_util"] = running ? 0.1 : 0.0,
            ["disk_usage"] = running ? 2.3 : 0.0,
        };
    }

    /// <summary>
    /// The newest running instance on the account of <paramref name="apiKey"/> started from
    /// <paramref name="image"/>, or null: the control plane stand-in adopts it as a cluster's first worker.
    /// </summary>
    public static int? NewestRunningInstance(string? apiKey, string? image)
    {
        lock (Gate)
            return apiKey != null && Keys.Contains(apiKey)
                ? Rentals.Values.Where(r => r.Image == image && r.IntendedRunning && DateTimeOffset.UtcNow >= r.ChangeDoneAt)
                    .OrderByDescending(r => r.StartDate).Select(r => (int?)r.Id).FirstOrDefault()
                : null;
    }

    private static int SshPort() =>
        int.TryParse(Environment.GetEnvironmentVariable("SSH_PORT"), out var port) ? port : 2222;

    private static string AuthorizedKeysPath() =>
        Environment.GetEnvironmentVariable("CALDADEX_SSH_AUTHORIZED_KEYS") is { Length: > 0 } path
            ? path
            : Path.Combine(Environment.GetEnvironmentVariable("CALDADEX_STANDIN_ROOT") is { Length: > 0 } root
                ? root
                : "/var/lib/caldadex-standin", "authorized_keys");

    private static bool Authorized(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        var key = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? header[7..].Trim()
            : request.Query["api_key"].ToString();
        lock (Gate)
            return Keys.Contains(key);
    }

    private static async Task<JsonObject?> ReadBody(HttpRequest request)
    {
        try
        {
            return await JsonNode.ParseAsync(request.Body) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static IResult BadKey() => Error(401, "auth_error", "Invalid user key");

    private static IResult NoInstance(int id) => Error(404, "no_such_instance", $"Instance {id} not found.");

    private static IResult Error(int status, string error, string msg) =>
        Results.Json(new { success = false, error, msg }, Json, statusCode: status);

    private sealed class Rental
    {
        public int Id;
        public required Dictionary<string, object> Machine;
        public required string Image;
        public double Disk;
        public List<string[]> Env = [];
        public string Runtype = "ssh";
        public string Onstart = "";
        public string? Label;
        public DateTimeOffset StartDate;
        public bool IntendedRunning;
        public bool StartedOnce;
        public DateTimeOffset ChangeDoneAt;
        public string JupyterToken = "";
    }

    /// <summary>
    /// Writes whole-number doubles as 1.0 rather than 1, so clients that keep unknown fields as JSON
    /// tokens read them back as fractions (as they would Vast's own output).
    /// </summary>
    private sealed class PointDoubleConverter : JsonConverter<double>
    {
        public override double Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            reader.GetDouble();

        public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options)
        {
            if (double.IsFinite(value) && value == Math.Floor(value) && Math.Abs(value) < 1e15)
                writer.WriteRawValue(value.ToString("0.0", CultureInfo.InvariantCulture));
            else
                writer.WriteNumberValue(value);
        }
    }
}
