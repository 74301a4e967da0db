// Stand-in for the outside hosts CaldaDex talks to (Stellar RPC and Friendbot, Vast.ai, Hugging Face,
// Civitai, the template and marketplace catalogues, a BrileVo service server, the control plane, a chat
// completions endpoint, the Docker Engine API). One ASP.NET Core program on 127.0.0.1, port from --urls;
// one file per host, each a static class named *Host with `public static void Map(WebApplication app)`.
// State lives in memory.
using System.Reflection;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

foreach (var host in typeof(Program).Assembly.GetTypes()
             .Where(t => t.IsClass && t.IsAbstract && t.IsSealed && t.Name.EndsWith("Host"))
             .OrderBy(t => t.Name))
{
    host.GetMethod("Map", BindingFlags.Public | BindingFlags.Static, [typeof(WebApplication)])?.Invoke(null, [app]);
}

app.Run();

public partial class Program;
