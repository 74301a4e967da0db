// Stands in for the marketplace catalogue the app's MarketplaceService reads (CALDADEX_MARKETPLACE_URL
// is {this program}/marketplace/catalogue.json):
//   GET /marketplace/catalogue.json          -> {servers: [{tenantId, name, description, url}], lastUpdated},
//                                               one entry per service server of ServiceServerHost.cs,
//                                               url pointing at that server in this program
//   GET /marketplace/servers/{tenantId}.json -> {Routes: {routeId: route}}, the server's published
//                                               routes as its BrileVoProxy configuration writes them
//                                               (PascalCase: Match, Metadata, Quotes, ...); 404 for a
//                                               tenant not listed
using System.Text.Json.Nodes;

public static class MarketplaceHost
{
    private static readonly DateTime LastUpdated = DateTime.UtcNow;

    public static void Map(WebApplication app)
    {
        app.MapGet("/marketplace/catalogue.json", (HttpRequest request) => BrileVoServer.Json(new JsonObject
        {
            ["servers"] = new JsonArray(ServiceServerHost.Servers.Select(server => (JsonNode)new JsonObject
            {
                ["tenantId"] = server.TenantId,
                ["name"] = server.Name,
                ["description"] = server.Description,
                ["url"] = $"{request.Scheme}://{request.Host}{ServiceServerHost.PathOf(server)}"
            }).ToArray()),
            ["lastUpdated"] = LastUpdated
        }));

        app.MapGet("/marketplace/servers/{tenantId}.json", (string tenantId) =>
        {
            var server = ServiceServerHost.Servers.FirstOrDefault(s => s.TenantId == tenantId);
            if (server == null)
                return Results.NotFound();
            return BrileVoServer.Json(new JsonObject
            {
                ["Routes"] = new JsonObject(server.BrileVo.Routes.Select(r =>
                    KeyValuePair.Create(r.RouteId, (JsonNode?)r.Route.DeepClone())))
            });
        });
    }
}
