// Stands in for the Docker Engine API, as Docker.DotNet 3.125 (DockerHostingProvider, DockerFileService) and
// the docker CLI's `docker cp` (DockerFileService shells out to it; point DOCKER_HOST at this program) call it,
// with or without an API version prefix (/v1.43/...):
//   GET|HEAD /_ping, GET /version
//   GET    /containers/json[?all=true]               GET /containers/{name}/json
//   POST   /images/create?fromImage=&tag=            (a JSON progress stream)
//   POST   /containers/create?name=                  POST /containers/{name}/start | /stop
//   DELETE /containers/{name}[?force=true]
//   POST   /containers/{name}/exec                   POST /exec/{id}/start (stdout/stderr as Docker's multiplexed
//                                                    stream, or raw with Tty; the connection closes at the end)
//   GET    /exec/{id}/json
//   HEAD   /containers/{name}/archive?path=          (X-Docker-Container-Path-Stat)
//   PUT    /containers/{name}/archive?path=          (an uncompressed tar, extracted into that folder)
// A container is a folder, $CALDADEX_STANDIN_ROOT/docker/<this process id>/<container id>/ (root
// /var/lib/caldadex-standin), holding a copy of the image stubs/ssh/prepare.sh lays out in
// $CALDADEX_STANDIN_ROOT/image (busybox, /app/config/appsettings.json, /startup.sh); every image name
// stands for that image. "running" is a state: no process is kept. An exec runs its command chrooted into
// the folder (`chroot DIR /bin/env -i ...`, so this program runs as root) with the container's variables,
// PATH, HOME, HOSTNAME and HF_ENDPOINT (this program, whose Hugging Face part `hf` downloads from).
// Containers and images live in memory; folders left by an earlier run of this program are removed.
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

public static class DockerHost
{
    private const string ApiVersion = "1.43";
    private const string DefaultPath = "/usr/local/sbin:/usr/local/bin:/usr/sbin:/usr/bin:/sbin:/bin";

    private static readonly object Gate = new();
    private static readonly Dictionary<string, Container> Containers = new();
    private static readonly Dictionary<string, Exec> Execs = new();
    private static readonly HashSet<string> Images = new();
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = null };

    private static string StandInRoot =>
        Environment.GetEnvironmentVariable("CALDADEX_STANDIN_ROOT") is { Length: > 0 } root ? root : "/var/lib/caldadex-standin";

    private static string ContainersFolder => Path.Combine(StandInRoot, "docker", Environment.ProcessId.ToString(CultureInfo.InvariantCulture));

    public static void Map(WebApplication app)
    {
        RemoveFoldersOfEndedRuns();
        MapRoutes(app);
        MapRoutes(app.MapGroup("/v{apiVersion:regex(^\\d+\\.\\d+$)}"));
    }

    private static void MapRoutes(IEndpointRouteBuilder app)
    {
        app.MapMethods("/_ping", ["GET", "HEAD"], (HttpContext context) =>
        {
            var headers = context.Response.Headers;
            headers["API-Version"] = ApiVersion;
            headers["OSType"] = "linux";
            headers["Docker-Experimental"] = "false";
            headers.CacheControl = "no-cache, no-store, must-revalidate";
            headers.Pragma = "no-cache";
            return Results.Text("OK", "text/plain; charset=utf-8");
        });

        app.MapGet("/version", () => Results.Json(new
        {
            Platform = new { Name = "Docker Engine stand-in" },
            Version = "24.0.9",
            ApiVersion,
            MinAPIVersion = "1.12",
            GitCommit = "standin",
            GoVersion = "go1.20.13",
            Os = "linux",
            Arch = "amd64",
            KernelVersion = Environment.OSVersion.Version.ToString(),
            BuildTime = "2024-02-01T00:00:00.000000000+00:00"
        }, Json));

        app.MapGet("/containers/json", (HttpRequest request) =>
        {
            // Only the all parameter is read: Docker's filters, limit and size parameters are
            // ignored here, so every container in the chosen state is listed.
            var all = IsTrue(request.Query["all"]);
            lock (Gate)
                return Results.Json(Containers.Values
                    .Where(c => all || c.State == "running")
                    .OrderByDescending(c => c.Created)
                    .Select(ListItem).ToList(), Json);
        });

        app.MapGet("/containers/{name}/json", (string name) =>
        {
            lock (Gate)
                return Find(name) is { } c ? Results.Json(Inspect(c), Json) : NoSuchContainer(name);
        });

        app.MapPost("/images/create", async (HttpContext context) =>
        {
            var fromImage = context.Request.Query["fromImage"].ToString();
            var tag = context.Request.Query["tag"].ToString();
            if (fromImage.Length == 0)
                return Message(400, "fromImage is required");
            var image = Normalize(tag.Length > 0 ? $"{fromImage}:{tag}" : fromImage);
            var repository = image[..image.LastIndexOf(':')];
            var imageTag = image[(image.LastIndexOf(':') + 1)..];

            bool present;
            lock (Gate)
                present = !Images.Add(image);

            context.Response.ContentType = "application/json";
            // Nothing is downloaded: the image name is only recorded, and the digest is a hash of
            // the name, where Docker pulls the layers and reports the manifest's content digest.
            var lines = new List<object>
            {
                new { status = $"Pulling from {repository}", id = imageTag },
                new { status = $"Digest: sha256:{Digest(image)}" },
                new { status = present ? $"Status: Image is up to date for {image}" : $"Status: Downloaded newer image for {image}" }
            };
            foreach (var line in lines)
                await context.Response.WriteAsync(JsonSerializer.Serialize(line, Json) + "\r\n");
            return Results.Empty;
        });

        app.MapPost("/containers/create", async (HttpContext context) =>
        {
            var name = context.Request.Query["name"].ToString().TrimStart('/');
            var body = await ReadBody(context.Request) ?? new JsonObject();
            var image = body["Image"]?.GetValue<string>();
            if (string.IsNullOrEmpty(image))
                return Message(400, "config cannot be empty in order to create a container");
            if (name.Length > 0 && !Regex.IsMatch(name, "^[a-zA-Z0-9][a-zA-Z0-9_.-]+$"))
                return Message(400, $"Invalid container name ({name}), only [a-zA-Z0-9][a-zA-Z0-9_.-] are allowed");

            var id = RandomNumberGenerator.GetHexString(64, lowercase: true);
            lock (Gate)
            {
                if (!Images.Contains(Normalize(image)))
                    return Message(404, $"No such image: {Normalize(image)}");
                if (name.Length > 0 && Containers.Values.FirstOrDefault(c => c.Name == name) is { } taken)
                    return Message(409, $"Conflict. The container name \"/{name}\" is already in use by container \"{taken.Id}\". You have to remove (or rename) that container to be able to reuse that name.");
                // A container created without a name gets standin_ followed by eight id
                // characters, where Docker generates an adjective_surname name.
                if (name.Length == 0)
                    name = $"standin_{id[..8]}";
            }

            var imageRoot = Path.Combine(StandInRoot, "image");
            if (!Directory.Exists(imageRoot))
                return Message(500, $"The stand-in image folder {imageRoot} is missing: run stubs/ssh/prepare.sh");
            var root = Path.Combine(ContainersFolder, id);
            Directory.CreateDirectory(ContainersFolder);
            var (copied, copyError) = await Run("cp", ["-a", imageRoot, root]);
            if (copied != 0)
                return Message(500, $"Copying the image failed: {copyError}");

            var container = new Container
            {
                Id = id,
                Name = name,
                Image = image,
                Root = root,
                Env = Strings(body["Env"]),
                Cmd = Strings(body["Cmd"]),
                Entrypoint = Strings(body["Entrypoint"]),
                Hostname = body["Hostname"]?.GetValue<string>() is { Length: > 0 } host ? host : id[..12],
                ExposedPorts = (body["ExposedPorts"] as JsonObject)?.Select(p => p.Key).ToList() ?? [],
                PortBindings = (body["HostConfig"]?["PortBindings"] as JsonObject)?.ToDictionary(
                    p => p.Key,
                    p => (p.Value as JsonArray)?.OfType<JsonObject>()
                        .Select(b => (HostIp: b["HostIp"]?.GetValue<string>() ?? "", HostPort: b["HostPort"]?.GetValue<string>() ?? ""))
                        .ToList() ?? []) ?? new(),
                Created = DateTime.UtcNow
            };
            lock (Gate)
                Containers[id] = container;
            return Results.Json(new { Id = id, Warnings = Array.Empty<string>() }, Json, statusCode: 201);
        });

        app.MapPost("/containers/{name}/start", (string name) =>
        {
            lock (Gate)
            {
                if (Find(name) is not { } c) return NoSuchContainer(name);
                if (c.State == "running") return Results.StatusCode(304);
                // Starting runs nothing: neither Entrypoint nor Cmd is executed and no host ports
                // are published, unlike Docker, which starts the container's main process and
                // binds its PortBindings.
                c.State = "running";
                c.StartedAt = DateTime.UtcNow;
                return Results.NoContent();
            }
        });

        app.MapPost("/containers/{name}/stop", (string name) =>
        {
            lock (Gate)
            {
                if (Find(name) is not { } c) return NoSuchContainer(name);
                if (c.State != "running") return Results.StatusCode(304);
                c.State = "exited";
                // The exit code is always 0 here; Docker records the main process's own exit code,
                // such as 137 after a kill.
                c.ExitCode = 0;
                c.FinishedAt = DateTime.UtcNow;
                return Results.NoContent();
            }
        });

        app.MapDelete("/containers/{name}", (string name, HttpRequest request) =>
        {
            Container? c;
            lock (Gate)
            {
                c = Find(name);
                if (c == null) return NoSuchContainer(name);
                if (c.State == "running" && !IsTrue(request.Query["force"]))
                    return Message(409, $"cannot remove container \"/{c.Name}\": container is running: stop the container before removing or force remove");
                Containers.Remove(c.Id);
            }
            Directory.Delete(c.Root, recursive: true);
            return Results.NoContent();
        });

        app.MapPost("/containers/{name}/exec", async (string name, HttpRequest request) =>
        {
            var body = await ReadBody(request) ?? new JsonObject();
            var cmd = Strings(body["Cmd"]);
            lock (Gate)
            {
                if (Find(name) is not { } c) return NoSuchContainer(name);
                if (c.State != "running") return Message(409, $"container {c.Id} is not running");
                if (cmd.Count == 0) return Message(400, "No exec command specified");
                var exec = new Exec
                {
                    Id = RandomNumberGenerator.GetHexString(64, lowercase: true),
                    Container = c,
                    Cmd = cmd,
                    Env = Strings(body["Env"]),
                    Tty = body["Tty"]?.GetValue<bool>() ?? false,
                    User = body["User"]?.GetValue<string>() ?? ""
                };
                Execs[exec.Id] = exec;
                return Results.Json(new { Id = exec.Id }, Json, statusCode: 201);
            }
        });

        app.MapPost("/exec/{id}/start", async (string id, HttpContext context) =>
        {
            Exec? exec;
            lock (Gate)
                exec = Execs.GetValueOrDefault(id);
            if (exec == null)
            {
                await Message(404, $"No such exec instance: {id}").ExecuteAsync(context);
                return;
            }
            // Detach in the start body is not read, so the output is always streamed back; Docker
            // with Detach true returns at once.
            var body = await ReadBody(context.Request);
            var tty = body?["Tty"]?.GetValue<bool>() ?? exec.Tty;
            bool started;
            lock (Gate)
            {
                started = exec.Running || exec.ExitCode != null;
                exec.Running = true;
            }
            if (started)
                await Message(409, $"exec {id} has already been started").ExecuteAsync(context);
            else
                await RunExec(exec, tty, context);
        });

        app.MapGet("/exec/{id}/json", (string id) =>
        {
            lock (Gate)
            {
                if (!Execs.TryGetValue(id, out var exec)) return Message(404, $"No such exec instance: {id}");
                return Results.Json(new
                {
                    ID = exec.Id,
                    exec.Running,
                    ExitCode = exec.ExitCode ?? 0,
                    ProcessConfig = new
                    {
                        tty = exec.Tty,
                        entrypoint = exec.Cmd[0],
                        arguments = exec.Cmd.Skip(1).ToList(),
                        privileged = false,
                        user = exec.User
                    },
                    OpenStdin = false,
                    OpenStderr = true,
                    OpenStdout = true,
                    CanRemove = false,
                    ContainerID = exec.Container.Id,
                    DetachKeys = "",
                    Pid = exec.Pid
                }, Json);
            }
        });

        app.MapMethods("/containers/{name}/archive", ["HEAD"], (string name, HttpContext context) =>
        {
            var path = context.Request.Query["path"].ToString();
            Container? c;
            lock (Gate)
                c = Find(name);
            if (c == null) return NoSuchContainer(name);
            var full = InContainer(c, path);
            FileSystemInfo info = Directory.Exists(full) ? new DirectoryInfo(full) : new FileInfo(full);
            if (!info.Exists && info.LinkTarget == null)
                return Message(404, $"Could not find the file {path} in container {c.Name}");

            // Go's os.FileMode: permission bits, ModeDir = 1 << 31, ModeSymlink = 1 << 27.
            var mode = (uint)info.UnixFileMode;
            if (info.LinkTarget != null) mode |= 1u << 27;
            else if (info is DirectoryInfo) mode |= 1u << 31;
            var stat = JsonSerializer.Serialize(new
            {
                name = Path.GetFileName(path.TrimEnd('/')) is { Length: > 0 } fileName ? fileName : "/",
                size = info is FileInfo file && info.LinkTarget == null ? file.Length : 4096,
                mode,
                mtime = info.LastWriteTimeUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture),
                linkTarget = info.LinkTarget ?? ""
            }, Json);
            context.Response.Headers["X-Docker-Container-Path-Stat"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(stat));
            return Results.Ok();
        });

        app.MapPut("/containers/{name}/archive", async (string name, HttpContext context) =>
        {
            var path = context.Request.Query["path"].ToString();
            Container? c;
            lock (Gate)
                c = Find(name);
            if (c == null) return NoSuchContainer(name);
            var full = InContainer(c, path);
            if (!Directory.Exists(full))
                return File.Exists(full)
                    ? Message(400, "extraction point is not a directory")
                    : Message(404, $"Could not find the file {path} in container {c.Name}");

            // Model files are copied this way: no request size limit.
            context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = null;
            // Only an uncompressed tar is read here; Docker also accepts gzip, bzip2 and xz
            // compressed archives on this route.
            await System.Formats.Tar.TarFile.ExtractToDirectoryAsync(context.Request.Body, full, overwriteFiles: true, context.RequestAborted);
            return Results.Ok();
        });
    }

    /// <summary>
    /// Runs an exec's command in its container folder and sends its output down the response: Docker's
    /// multiplexed frames (stream byte, three zero bytes, big-endian length, payload) unless Tty. The
    /// response has no length and no chunking and the connection closes after it, which is how
    /// Docker.DotNet reads a hijacked stream: to the end of the connection.
    /// </summary>
    private static async Task RunExec(Exec exec, bool tty, HttpContext context)
    {
        var c = exec.Container;
        var env = new List<string>
        {
            $"PATH={DefaultPath}",
            "HOME=/root",
            $"HOSTNAME={c.Hostname}",
            $"HF_ENDPOINT=http://{context.Request.Host}"
        };
        env.AddRange(c.Env);
        env.AddRange(exec.Env);

        // The exec's User is recorded but not applied: the command runs as this program's user,
        // where Docker switches to that user inside the container.
        var start = new ProcessStartInfo("chroot")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        foreach (var argument in new[] { c.Root, "/bin/env", "-i" }.Concat(env).Concat(exec.Cmd))
            start.ArgumentList.Add(argument);

        var response = context.Response;
        response.StatusCode = 200;
        response.ContentType = tty ? "application/vnd.docker.raw-stream" : "application/vnd.docker.multiplexed-stream";
        response.Headers.Connection = "close";
        await response.StartAsync();

        var writeLock = new SemaphoreSlim(1, 1);
        async Task Send(byte stream, ReadOnlyMemory<byte> data)
        {
            await writeLock.WaitAsync();
            try
            {
                if (!tty)
                {
                    var header = new byte[8];
                    header[0] = stream;
                    System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(4), (uint)data.Length);
                    await response.Body.WriteAsync(header);
                }
                await response.Body.WriteAsync(data);
                await response.Body.FlushAsync();
            }
            finally
            {
                writeLock.Release();
            }
        }

        async Task Pump(Stream from, byte stream)
        {
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = await from.ReadAsync(buffer)) > 0)
                await Send(stream, buffer.AsMemory(0, read));
        }

        int exitCode;
        try
        {
            using var process = Process.Start(start)!;
            lock (Gate)
                exec.Pid = process.Id;
            process.StandardInput.Close();
            using var abort = context.RequestAborted.Register(() =>
            {
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            });
            await Task.WhenAll(Pump(process.StandardOutput.BaseStream, 1), Pump(process.StandardError.BaseStream, 2));
            await process.WaitForExitAsync();
            exitCode = process.ExitCode;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException)
        {
            await Send(2, Encoding.UTF8.GetBytes($"OCI runtime exec failed: {e.Message}\n"));
            exitCode = 126;
        }

        lock (Gate)
        {
            exec.Running = false;
            exec.ExitCode = exitCode;
        }
        await response.CompleteAsync();
    }

    private static object ListItem(Container c) => new
    {
        Id = c.Id,
        Names = new[] { "/" + c.Name },
        Image = c.Image,
        ImageID = "sha256:" + Digest(Normalize(c.Image)),
        Command = string.Join(' ', c.Entrypoint.Concat(c.Cmd)),
        Created = new DateTimeOffset(c.Created).ToUnixTimeSeconds(),
        Ports = c.State == "running"
            ? c.PortBindings.SelectMany(p => p.Value.Select(b => new
            {
                IP = b.HostIp.Length > 0 ? b.HostIp : "0.0.0.0",
                PrivatePort = int.Parse(p.Key.Split('/')[0], CultureInfo.InvariantCulture),
                PublicPort = int.TryParse(b.HostPort, out var port) ? port : 0,
                Type = p.Key.Contains('/') ? p.Key.Split('/')[1] : "tcp"
            })).ToList<object>()
            : [],
        Labels = new Dictionary<string, string>(),
        State = c.State,
        Status = Status(c),
        HostConfig = new { NetworkMode = "default" },
        NetworkSettings = new { Networks = new Dictionary<string, object>() },
        Mounts = Array.Empty<object>()
    };

    /// <summary>
    /// State.Pid is always 0 here, even for a running container, where Docker reports the host pid
    /// of the container's main process.
    /// </summary>
    private static object Inspect(Container c) => new
    {
        Id = c.Id,
        Created = Time(c.Created),
        Path = c.Entrypoint.Concat(c.Cmd).FirstOrDefault() ?? "",
        Args = c.Entrypoint.Concat(c.Cmd).Skip(1).ToList(),
        State = new
        {
            Status = c.State,
            Running = c.State == "running",
            Paused = false,
            Restarting = false,
            OOMKilled = false,
            Dead = false,
            Pid = 0,
            ExitCode = c.ExitCode,
            Error = "",
            StartedAt = Time(c.StartedAt),
            FinishedAt = Time(c.FinishedAt)
        },
        Image = "sha256:" + Digest(Normalize(c.Image)),
        Name = "/" + c.Name,
        RestartCount = 0,
        Driver = "overlay2",
        Platform = "linux",
        Config = new
        {
            Hostname = c.Hostname,
            Env = c.Env,
            Cmd = c.Cmd,
            Image = c.Image,
            Entrypoint = c.Entrypoint,
            ExposedPorts = c.ExposedPorts.ToDictionary(p => p, _ => new { }),
            Labels = new Dictionary<string, string>()
        },
        HostConfig = new
        {
            PortBindings = c.PortBindings.ToDictionary(p => p.Key, p => p.Value.Select(b => new { b.HostIp, b.HostPort }).ToList())
        },
        NetworkSettings = new
        {
            Ports = c.State == "running"
                ? c.PortBindings.ToDictionary(p => p.Key, p => p.Value.Select(b => new { HostIp = b.HostIp.Length > 0 ? b.HostIp : "0.0.0.0", b.HostPort }).ToList())
                : new()
        },
        Mounts = Array.Empty<object>()
    };

    /// <summary>
    /// "Up 5 minutes", "Exited (0) 2 hours ago", "Created", as docker ps shows them.
    /// </summary>
    private static string Status(Container c) => c.State switch
    {
        "running" => "Up " + Human(DateTime.UtcNow - c.StartedAt),
        "exited" => $"Exited ({c.ExitCode}) {Human(DateTime.UtcNow - c.FinishedAt)} ago",
        _ => "Created"
    };

    private static string Human(TimeSpan d)
    {
        var s = (long)d.TotalSeconds;
        return s switch
        {
            < 1 => "Less than a second",
            1 => "1 second",
            < 60 => $"{s} seconds",
            < 120 => "About a minute",
            < 3600 => $"{s / 60} minutes",
            < 7200 => "About an hour",
            < 172_800 => $"{s / 3600} hours",
            < 1_209_600 => $"{s / 86_400} days",
            < 5_184_000 => $"{s / 604_800} weeks",
            < 63_072_000 => $"{s / 2_592_000} months",
            _ => $"{s / 31_536_000} years"
        };
    }

    private static string Time(DateTime t) =>
        t == default ? "0001-01-01T00:00:00Z" : t.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// By full id, name (with or without the leading slash) or unique id prefix. Call under Gate.
    /// </summary>
    private static Container? Find(string name)
    {
        name = name.TrimStart('/');
        if (name.Length == 0) return null;
        if (Containers.TryGetValue(name, out var byId)) return byId;
        if (Containers.Values.FirstOrDefault(c => c.Name == name) is { } byName) return byName;
        var byPrefix = Containers.Values.Where(c => c.Id.StartsWith(name, StringComparison.Ordinal)).ToList();
        return byPrefix.Count == 1 ? byPrefix[0] : null;
    }

    private static string InContainer(Container c, string path) =>
        Path.GetFullPath(Path.Combine(c.Root, path.TrimStart('/')));

    /// <summary>
    /// "repo" means "repo:latest"; a tag or digest given stays.
    /// </summary>
    private static string Normalize(string image)
    {
        var lastSlash = image.LastIndexOf('/');
        return image.Contains('@') || image.LastIndexOf(':') > lastSlash ? image : image + ":latest";
    }

    private static string Digest(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    private static List<string> Strings(JsonNode? node) =>
        node is JsonArray array ? array.Select(n => n?.GetValue<string>() ?? "").ToList()
        : node is JsonValue value && value.TryGetValue<string>(out var one) ? [one]
        : [];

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

    private static bool IsTrue(string? value) => value is "1" or "true" or "True";

    // The docker CLI reads the message out of an error only when the type is exactly application/json.
    private static IResult Message(int status, string message) =>
        Results.Json(new { message }, Json, "application/json", status);

    private static IResult NoSuchContainer(string name) => Message(404, $"No such container: {name}");

    private static async Task<(int ExitCode, string Error)> Run(string file, string[] arguments)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardError = true, UseShellExecute = false };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, error);
    }

    /// <summary>
    /// Container folders belong to the run that made them (state is in memory): those of runs whose
    /// process has ended are removed.
    /// </summary>
    private static void RemoveFoldersOfEndedRuns()
    {
        var docker = Path.Combine(StandInRoot, "docker");
        if (!Directory.Exists(docker)) return;
        foreach (var folder in Directory.GetDirectories(docker))
        {
            if (int.TryParse(Path.GetFileName(folder), out var pid) && pid != Environment.ProcessId && !Directory.Exists($"/proc/{pid}"))
                Directory.Delete(folder, recursive: true);
        }
    }

    private sealed class Container
    {
        public required string Id;
        public required string Name;
        public required string Image;
        public required string Root;
        public List<string> Env = [];
        public List<string> Cmd = [];
        public List<string> Entrypoint = [];
        public string Hostname = "";
        public List<string> ExposedPorts = [];
        public Dictionary<string, List<(string HostIp, string HostPort)>> PortBindings = new();
        public string State = "created";
        public int ExitCode;
        public DateTime Created;
        public DateTime StartedAt;
        public DateTime FinishedAt;
    }

    private sealed class Exec
    {
        public required string Id;
        public required Container Container;
        public List<string> Cmd = [];
        public List<string> Env = [];
        public bool Tty;
        public string User = "";
        public bool Running;
        public int? ExitCode;
        public int Pid;
    }
}
