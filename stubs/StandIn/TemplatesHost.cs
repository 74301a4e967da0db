// Stands in for the template catalogue server the app reads its server templates from
// (BrileVoTemplateService: GET https://catalog.example/servers/templates.json, or CALDADEX_TEMPLATES_URL,
// which points at {this program}/servers/templates.json). It serves the app's own embedded catalogue,
// linked into this program as the resource "templates.json".
public static class TemplatesHost
{
    public static void Map(WebApplication app)
    {
        var catalogue = ReadCatalogue();

        app.MapGet("/servers/templates.json", () => Results.Bytes(catalogue, "application/json"));
    }

    private static byte[] ReadCatalogue()
    {
        using var stream = typeof(TemplatesHost).Assembly.GetManifestResourceStream("templates.json")
                           ?? throw new InvalidOperationException("templates.json is not embedded");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }
}
