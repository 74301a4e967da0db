// Stands in for the marketplace catalogue the app's MarketplaceService reads (CALDADEX_MARKETPLACE_URL
// is {this program}/marketplace/catalogue.json):
//   GET /marketplace/catalogue.json          -> {servers: [{tenantId, name, description, url}], lastUpdated},
//                                               one entry per service server of ServiceServerHost.cs,
//                                               url pointing at that server in this program; then
//                                               one per control-plane tenant published to the
//                                               marketplace (ControlPlaneHost.cs), url the control
//                                               plane's base in this program
//   GET /marketplace/servers/{tenantId}.json -> {Routes: {routeId: route}}, the server's published
//                                               routes as its BrileVoProxy configuration writes them
//                                               (PascalCase: Match, Metadata, Quotes, ...); 404 for a
//                                               tenant not listed (a published tenant's: the Routes
//                                               of its root document's BrileVoProxy)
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
            }).Concat(ControlPlaneHost.MarketplaceTenants.Select(tenant => (JsonNode)new JsonObject
            {
                ["tenantId"] = tenant.Cluster["tenantId"]?.DeepClone(),
                ["name"] = tenant.Cluster["marketplaceName"]?.DeepClone() ?? tenant.Cluster["tenantId"]?.DeepClone(),
                ["description"] = tenant.Cluster["marketplaceDescription"]?.DeepClone(),
                ["url"] = $"{request.Scheme}://{request.Host}{ControlPlaneHost.Path}"
            })).ToArray()),
            ["lastUpdated"] = LastUpdated
        }));

        app.MapGet("/marketplace/servers/{tenantId}.json", (string tenantId) =>
        {
            var server = ServiceServerHost.Servers.FirstOrDefault(s => s.TenantId == tenantId);
            if (server == null)
            {
                var tenant = ControlPlaneHost.MarketplaceTenants.FirstOrDefault(t => BrileVoServer.Text(t.Cluster["tenantId"]) == tenantId);
                if (tenant.Cluster == null)
                    return Results.NotFound();
                return BrileVoServer.Json(new JsonObject
                {
                    ["Routes"] = tenant.Config?["BrileVoProxy"]?["Routes"]?.DeepClone() ?? new JsonObject()
                });
            }
            return BrileVoServer.Json(new JsonObject
            {
                ["Routes"] = new JsonObject(server.BrileVo.Routes.Select(r =>
                    KeyValuePair.Create(r.RouteId, (JsonNode?)r.Route.DeepClone())))
            });
        });
    }
}
