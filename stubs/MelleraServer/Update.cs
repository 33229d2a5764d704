// Stands in for the update site the program's UpdateWatcher reads: Update/Version.xml lists the versions published
// through the test-only route /stub/update (each with the range of installed versions it updates and its setup's
// name), and Update/<version>/<name> serves that setup file.
using System.Xml.Linq;

namespace MelleraServer;

static class Update
{
    private record Release(string Version, string From, string To, string SetupName, byte[] Setup);

    private static readonly List<Release> Releases = new();

    public static void MapUpdate(this WebApplication app)
    {
        app.MapGet("/Update/Version.xml", (HttpRequest r) =>
        {
            var site = $"{r.Scheme}://{r.Host}/Update/";
            lock (Releases)
            {
                var manifest = new XElement("Manifest", Releases.Select(v => new XElement("Version",
                    new XAttribute("version", v.Version), new XAttribute("from", v.From), new XAttribute("to", v.To),
                    new XAttribute("downloaduri", site + v.Version + "/"),
                    new XElement("Setup", new XAttribute("name", v.SetupName)))));
                return Results.Content(manifest.ToString(), "text/xml");
            }
        });

        app.MapGet("/Update/{version}/{name}", (string version, string name) =>
        {
            lock (Releases)
            {
                var release = Releases.LastOrDefault(v => v.Version == version && v.SetupName == name);
                return release == null ? Results.NotFound() : Results.File(release.Setup, "application/octet-stream", name);
            }
        });

        // Test-only: publish a version; the request body is its setup file.
        app.MapPost("/stub/update", async (HttpRequest r, string version, string from, string to, string name) =>
        {
            using var body = new MemoryStream();
            await r.Body.CopyToAsync(body);
            lock (Releases)
                Releases.Add(new Release(Version.Parse(version).ToString(), from, to, name, body.ToArray()));
            return Results.NoContent();
        });
    }
}
