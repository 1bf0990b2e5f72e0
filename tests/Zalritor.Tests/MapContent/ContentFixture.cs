using StandIn.Servers;
using UnityEngine.StandIn;

namespace Zalritor.Tests.MapContent;

/// <summary>
/// The stand-in servers in-process on a free port, and a player whose Addressables settings
/// point at their content catalog. Boot gives each test a fresh engine with the game's scenes;
/// the streamed map "Canyon" (listed by the shipped content) cannot load until downloaded.
/// </summary>
public sealed class ContentFixture : IDisposable
{
    public const string StreamedMap = "Canyon";
    readonly StandInServers _servers = StandInServers.Start("http://127.0.0.1:0");
    readonly string _root = Directory.CreateTempSubdirectory("mapcontent").FullName;

    public ContentFixture()
    {
        Directory.CreateDirectory(Path.Combine(_root, "StreamingAssets", "aa"));
        File.WriteAllText(Path.Combine(_root, "StreamingAssets", "aa", "settings.json"),
            "{\"catalogUrl\":\"" + _servers.BaseUrl + "/content/catalog.json\"}");
    }

    public void Boot()
    {
        Engine.Boot(Path.Combine(_root, "data"), Path.Combine(_root, "StreamingAssets"));
        foreach (var scene in new[] { "Lobby", "Transition", "Banned", "Arena", StreamedMap })
            Engine.RegisterScene(scene, null);
        Engine.SetSceneLoadable(StreamedMap, false);
        Engine.Step();
    }

    public void Dispose()
    {
        _servers.Dispose();
        Directory.Delete(_root, true);
    }
}
