namespace Zalritor.Net
{
    /// <summary>
    /// Holds the provider the game talks to. ColyseusBootstrap.Init sets it once the room server
    /// is configured; until then it is null.
    /// </summary>
    public static class NetworkProvider
    {
        public static INetworkProvider Current { get; set; }
    }
}
