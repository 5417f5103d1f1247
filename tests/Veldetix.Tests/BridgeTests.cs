/*
 * Drives the plug-in's HTTP endpoint from xUnit: each test posts a JSON verb with its args to
 * localhost on VeldetixContext.ServerPort, parses the reply and checks its ok flag, result payload
 * or error code. The first test writes user-object files, ingests them into tools, runs one that
 * bakes points into a fresh document, then deletes files and prunes. The second checks a sync
 * status, an unknown verb, a refused foreign Origin and a tool whose result is not a finite
 * number.
 */
using System.Net;
using System.Text.Json;
using Veldetix.Authoring;
using Veldetix.Core;
using Veldetix.Gh;
using Veldetix.Perception;
using Xunit;

namespace Veldetix.Tests;

public class BridgeTests
{
    /// <summary>
    /// The body is built by string interpolation, so args must already be valid JSON text. It
    /// defaults to an empty object. An error status makes WebClient throw WebException, which the
    /// Origin case relies on.
    /// </summary>
    private static JsonElement Post(string verb, string args = "{}", string? origin = null)
    {
        using var web = new WebClient();
        if (origin is not null) web.Headers.Add("Origin", origin);
        var reply = web.UploadString($"http://localhost:{VeldetixContext.ServerPort}/api/dsl", $"{{\"verb\":\"{verb}\",\"args\":{args}}}");
        return JsonDocument.Parse(reply).RootElement;
    }

    /// <summary>
    /// Writes a plain-text .ghuser whose output line lists three points, which is why running the
    /// ingested tool bakes 3 objects. The path is returned so a test can delete the file later.
    /// </summary>
    private static string UserObject(string file, string name, string category, string description)
    {
        var path = Path.Combine(Grasshopper.Folders.DefaultUserObjectFolder, file + ".ghuser");
        File.WriteAllText(path, $"name: {name}\ncategory: {category}\nsubcategory: Layout\ndescription: {description}\noutput: P 0,0,0; 1,0,0; 2,0,0\n");
        return path;
    }

    /// <summary>
    /// Entries may be plain strings or objects carrying the named property. The names are sorted so
    /// assertions don't depend on the order of the reply.
    /// </summary>
    private static string[] Names(JsonElement list, string property = "name") =>
        list.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString()! : e.GetProperty(property).GetString()!).OrderBy(n => n).ToArray();

    [Fact]
    public void GhIngestMakesToolsThatBakeAndPrunesThemWhenTheirUserObjectIsGone()
    {
        // Evaluated only for its side effect, before the user-object folder or the endpoint is
        // used.
        _ = TestHost.Loaded;
        Directory.CreateDirectory(Grasshopper.Folders.DefaultUserObjectFolder);
        UserObject("grid", "Grid Points", "Veldetix", "three points along X");
        var row = UserObject("row", "Row", "Veldetix", "");
        UserObject("other", "Other Thing", "Params", "not ours");
        var hand = UserObject("hand", "Hand Made", "Veldetix", "");
        // A tool already installed under the ingested name (spaces become underscores) is reported
        // as skipped, not overwritten. Its manifest stays out of pruning later.
        ToolInstaller.Install("Hand_Made", ToolTests.Source("\"by hand\""), "d", "written by hand", null);

        var ingest = Post("ghingest").GetProperty("result");
        Assert.Equal(new[] { "Grid_Points", "Row" }, Names(ingest.GetProperty("ingested")));
        Assert.Equal(new[] { "Hand_Made" }, Names(ingest.GetProperty("skipped")));
        Assert.Equal("three points along X", ToolRegistryStore.LoadManifest("Grid_Points")!.Description);
        // An empty description is replaced by one starting with the marker. A non-empty one is
        // kept, and the marker goes into AgentDescription instead.
        Assert.StartsWith(GhIngestVerb.Marker, ToolRegistryStore.LoadManifest("Row")!.Description);
        Assert.StartsWith(GhIngestVerb.Marker, ToolRegistryStore.LoadManifest("Grid_Points")!.AgentDescription);

        // A fresh document, so the count of 3 comes only from this run. Each baked object must be
        // tagged AiCreated and entered in the map.
        var doc = TestHost.NewDoc();
        Assert.Equal("baked 3 object(s) from 'Grid Points'", Post("tool.run", "{\"name\":\"Grid_Points\"}").GetProperty("result").GetString());
        Assert.Equal(3, doc.Objects.Count);
        Assert.All(doc.Objects, o => Assert.Equal(OriginTag.AiCreated, Provenance.Read(doc, o.Id)));
        Assert.Equal(3, VeldetixContext.Map.Count);

        File.Delete(row);
        File.Delete(hand);
        // Once its file is gone the tool already fails with REF_UNKNOWN, before any prune. Prune
        // then removes only Row, because Hand_Made was not made by ingest.
        Assert.Equal("REF_UNKNOWN", Post("tool.run", "{\"name\":\"Row\"}").GetProperty("code").GetString());
        Assert.Equal(new[] { "Row" }, Names(Post("ghingest", "{\"prune\":true}").GetProperty("result").GetProperty("pruned")));
        Assert.Null(ToolRegistryStore.LoadManifest("Row"));
        Assert.Contains(PromotionManager.All, m => m.Name == "Hand_Made");
    }

    [Fact]
    public void TheBoundaryAnswersVerbResultsAndTranslatedErrors()
    {
        TestHost.NewDoc(2);
        // The sync reply must report doc_count 2, matching the argument given to NewDoc.
        var sync = Post("sync", "{\"level\":\"L2\"}");
        Assert.True(sync.GetProperty("ok").GetBoolean());
        Assert.Equal("in_sync", sync.GetProperty("result").GetProperty("status").GetString());
        Assert.Equal(2, sync.GetProperty("result").GetProperty("doc_count").GetInt32());

        var unknown = Post("teleport");
        Assert.False(unknown.GetProperty("ok").GetBoolean());
        Assert.Equal("REF_UNKNOWN", unknown.GetProperty("code").GetString());

        // A foreign Origin gets 403 Forbidden, which surfaces as WebException.
        var page = Assert.Throws<WebException>(() => Post("sync", "{}", "https://example.com"));
        Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)page.Response).StatusCode);

        // 0.0 / 0 evaluates to NaN, which the boundary answers as ARG_INVALID.
        ToolInstaller.Install("Ratio", "public static class Tool { public static double Run() { return 0.0 / 0; } }", "d", "d", null);
        Assert.Equal("ARG_INVALID", Post("tool.run", "{\"name\":\"Ratio\"}").GetProperty("code").GetString());
    }
}
