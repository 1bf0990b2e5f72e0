using VoltstroStudios.UnityWebBrowser;
using Xunit;
using Zalritor.Tests.Harness;
using Zalritor.UI;

namespace Zalritor.Tests.Lobby
{
    [Collection("Engine")]
    public class DesktopUiJobTests
    {
        /// <summary>The URL the desktop UI host logs serves the shipped page, the browser is pointed at it with the game's relay, and a command sent there reaches the lobby.</summary>
        [Fact]
        public void TheLoggedUrlServesThePageTheBrowserLoadsItAndItsRelayDrivesTheLobby()
        {
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(output));
            using var game = GameHarness.AtLoginForm();
            try { Frames.Until(() => output.ToString().Contains("started UWB desktop UI url="), "the desktop UI host"); }
            finally { Console.SetOut(console); }
            var url = output.ToString().Split("started UWB desktop UI url=")[1].Split(' ')[0];

            using var http = new HttpClient();
            var page = Path.Combine(AppContext.BaseDirectory, "StreamingAssets", "ui", "tank-off", "index.html");
            Assert.Equal(File.ReadAllText(page), http.GetStringAsync(url).Result);
            Assert.Equal(url, UnityEngine.Object.FindObjectOfType<WebBrowserUIBasic>().browserClient.CurrentUrl);
            Assert.EndsWith("?ws=ws%3A%2F%2F127.0.0.1%3A" + WebGLPageTransport.s.RelayPort, url);

            game.Command("set-tab", new { tab = "Leaders" }); // the harness's page is on that relay
            Frames.Until(() => game.State("lobby.tab") == "\"Leaders\"", "the Leaders tab");
        }
    }
}
