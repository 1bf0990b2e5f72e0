// Stands in for the game's servers: one web host that serves every stand-in module on loopback.
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace StandIn.Servers
{
    /// <summary>
    /// The running host. <see cref="Start"/> binds the given URL (port 0 picks a free port) and
    /// <see cref="BaseUrl"/> tells where it landed.
    /// </summary>
    public sealed class StandInServers : IDisposable
    {
        readonly WebApplication _app;

        StandInServers(WebApplication app, string baseUrl)
        {
            _app = app;
            BaseUrl = baseUrl;
        }

        /// <summary>Where the servers listen, e.g. "http://127.0.0.1:2567" (no trailing slash).</summary>
        public string BaseUrl { get; }

        /// <summary><paramref name="php"/>: the PHP backend's settings; by default servers.json beside the program.</summary>
        public static StandInServers Start(string url, PhpBackendSettings php = null)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.WebHost.UseUrls(url);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            app.UseWebSockets();
            MapModules(app, php);
            // Off the caller's synchronization context (a frame loop's context is pumped only by its frames).
            Task.Run(() => app.StartAsync()).GetAwaiter().GetResult();
            string bound = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            return new StandInServers(app, bound.TrimEnd('/'));
        }

        /// <summary>Each module maps its routes here, one line each.</summary>
        static void MapModules(WebApplication app, PhpBackendSettings php)
        {
            new RoomServer().Map(app);
            new ContentServer().Map(app);
            new PhpBackend(php ?? PhpBackendSettings.Load()).Map(app);
        }

        /// <summary>Blocks until the process is asked to stop (Ctrl+C, SIGTERM), then stops the servers.</summary>
        public void WaitForShutdown() => _app.WaitForShutdown();

        public void Stop() => Task.Run(() => _app.StopAsync()).GetAwaiter().GetResult();

        public void Dispose()
        {
            Stop();
            Task.Run(() => _app.DisposeAsync().AsTask()).GetAwaiter().GetResult();
        }
    }
}
