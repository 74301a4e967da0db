// Stands in for BrileVo service servers: the servers a user imports services from, buys access
// from, and calls with the token bought (the marketplace lists them, MarketplaceHost.cs). Each one
// lives under /services/{tenantId} of this program, with a BrileVoProxy configuration of its own:
//   the /brilevo API (routes, quote, PurchaseInstruction, Purchase) and /Welcome, as BrileVoServer.cs
//   answers them: quotes signed with the server's Ed25519 key, a token only for a quote paid on the
//   Stellar ledger stand-in;
//   its proxied routes at their Match.Path, answering only a request whose `brilevo` header holds a
//   valid token for that route (signed by this server, not expired) and 401 ProblemDetails otherwise.
//   The backend behind a route is picked by its ClusterId: "echo" (the request back as JSON),
//   "wordcount" (words and characters of the body), "uppercase" (the body in capitals).
using System.Text.Json.Nodes;

/// <summary>
/// Servers is built once, when the class is first used, and both this class and MarketplaceHost
/// read it, so each server's tenant id, path and routes stay fixed for the life of the program. Map
/// gives each server a route group under PathOf, lets that server's BrileVoServer map its own
/// endpoints there first, then adds one endpoint per configured route at Match.Path, limited to
/// Match.Methods when that array is present. Each endpoint captures its server, route id and
/// cluster id, so Proxy needs no lookup. Proxy checks the first brilevo header value against that
/// route with ValidateToken and answers 401 when no grant comes back. Otherwise it reads the whole
/// body as text and picks the answer by cluster id, with 502 for any other id.
/// </summary>
public static class ServiceServerHost
{
    public sealed record ServiceServer(string TenantId, string Name, string Description, BrileVoServer BrileVo);

    public static readonly ServiceServer[] Servers =
    [
        new("echo-lab", "Echo Lab", "Echo and word-count APIs to try buying and using access with.", new BrileVoServer("echo-lab", """
            {
              "BrileVoProxy": {
                "Global": { "QuoteValidityDuration": "00:15:00" },
                "Clusters": {
                  "echo": { "Destinations": { "standin": { "Address": "standin:echo" } } },
                  "wordcount": { "Destinations": { "standin": { "Address": "standin:wordcount" } } }
                },
                "Routes": {
                  "echo": {
                    "RouteId": "echo",
                    "ClusterId": "echo",
                    "Match": { "Path": "/echo/{**rest}" },
                    "Metadata": { "Name": "Echo", "Description": "Echo API", "PublicPath": "/echo", "Quote0Name": "Hourly", "Quote1Name": "Daily" },
                    "Quotes": [
                      {
                        "ServerFundsRecipient": "",
                        "Currency": 0,
                        "PricingStrategy": { "Type": "Basic", "Duration": 3600, "MicroUnitPrice": 1000000 },
                        "RateLimiterStrategies": [ { "$type": "CallRate", "MaxCalls": 60, "WindowSeconds": 60 } ]
                      },
                      {
                        "ServerFundsRecipient": "",
                        "Currency": 0,
                        "PricingStrategy": { "Type": "Basic", "Duration": 86400, "MicroUnitPrice": 5000000 },
                        "RateLimiterStrategies": [
                          { "$type": "CallCount", "Count": 5000 },
                          { "$type": "DataLimitDownload", "Bytes": 104857600 }
                        ]
                      }
                    ]
                  },
                  "wordcount": {
                    "RouteId": "wordcount",
                    "ClusterId": "wordcount",
                    "Match": { "Path": "/wordcount/{**rest}", "Methods": [ "POST" ] },
                    "Metadata": { "Name": "Word count", "Description": "Word Count API", "PublicPath": "/wordcount", "Quote0Name": "Ten minutes" },
                    "Quotes": [
                      {
                        "ServerFundsRecipient": "",
                        "Currency": 0,
                        "PricingStrategy": { "Type": "Basic", "Duration": 600, "MicroUnitPrice": 500000 },
                        "RateLimiterStrategies": [
                          { "$type": "Credit", "Credits": 100 },
                          { "$type": "StreamRateUpload", "BytesPerSecond": 65536, "WindowDurationInSeconds": 10 }
                        ]
                      }
                    ]
                  }
                }
              }
            }
            """)),
        new("text-works", "Text Works", "A text service priced by the week.", new BrileVoServer("text-works", """
            {
              "BrileVoProxy": {
                "Global": { "QuoteValidityDuration": "00:10:00" },
                "Clusters": {
                  "uppercase": { "Destinations": { "standin": { "Address": "standin:uppercase" } } }
                },
                "Routes": {
                  "uppercase": {
                    "RouteId": "uppercase",
                    "ClusterId": "uppercase",
                    "Match": { "Path": "/uppercase/{**rest}", "Methods": [ "POST" ] },
                    "Metadata": { "Name": "Uppercase", "Description": "Uppercase Text API", "PublicPath": "/uppercase", "Quote0Name": "Weekly" },
                    "Quotes": [
                      {
                        "ServerFundsRecipient": "",
                        "Currency": 0,
                        "PricingStrategy": { "Type": "Basic", "Duration": 604800, "MicroUnitPrice": 20000000 },
                        "RateLimiterStrategies": [
                          { "$type": "DataLimitUpload", "Bytes": 10485760 },
                          { "$type": "StreamRateDownload", "BytesPerSecond": 131072, "WindowDurationInSeconds": 5 }
                        ]
                      }
                    ]
                  }
                }
              }
            }
            """))
    ];

    public static string PathOf(ServiceServer server) => $"/services/{server.TenantId}";

    public static void Map(WebApplication app)
    {
        foreach (var server in Servers)
        {
            var group = app.MapGroup(PathOf(server));
            server.BrileVo.Map(group);

            foreach (var (routeId, route) in server.BrileVo.Routes)
            {
                var clusterId = route["ClusterId"]!.GetValue<string>();
                var path = route["Match"]!["Path"]!.GetValue<string>();
                var methods = route["Match"]!["Methods"]?.AsArray().Select(m => m!.GetValue<string>()).ToArray();
                Delegate handler = (HttpContext context) => Proxy(context, server.BrileVo, routeId, clusterId);
                if (methods == null)
                    group.Map(path, handler);
                else
                    group.MapMethods(path, methods, handler);
            }
        }
    }

    private static async Task<IResult> Proxy(HttpContext context, BrileVoServer server, string routeId, string clusterId)
    {
        var (grant, error) = server.ValidateToken(context.Request.Headers["brilevo"].FirstOrDefault(), routeId);
        if (grant == null)
            return BrileVoServer.Problem(error!, StatusCodes.Status401Unauthorized, "Access refused");

        using var reader = new StreamReader(context.Request.Body);
        var body = await reader.ReadToEndAsync();
        return clusterId switch
        {
            "echo" => BrileVoServer.Json(new JsonObject
            {
                ["routeId"] = routeId,
                ["clientAccount"] = grant["clientAccount"]?.DeepClone(),
                ["method"] = context.Request.Method,
                ["path"] = "/" + context.Request.RouteValues["rest"],
                ["query"] = context.Request.QueryString.Value,
                ["body"] = body
            }),
            "wordcount" => BrileVoServer.Json(new JsonObject
            {
                ["words"] = body.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length,
                ["characters"] = body.Length
            }),
            "uppercase" => Results.Text(body.ToUpperInvariant(), "text/plain"),
            _ => BrileVoServer.Problem($"Route '{routeId}' has no backend.", StatusCodes.Status502BadGateway, "No backend")
        };
    }
}
