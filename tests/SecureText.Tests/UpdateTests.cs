/*
 * Checks the update prompt against a local HTTP server whose manifest build number the test can
 * change between checks. FreePort supplies a loopback URL, and UpdateServer answers every request
 * there on a background loop. A URL with no server behind it, or an empty one, covers the failure
 * messages. Installing must open the manifest's download link in the device browser exactly once,
 * and cancelling must open nothing.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SecureText.Tests;

public class UpdateTests
{
    const string Offer = "!!! Update: Version 1.1 is available. Install now? [Install] [Cancel]";

    static string FreePort()
    {
        // Port 0 lets the OS pick an unused port. The probe is stopped at once so the server can
        // bind that port, or so a test gets an address where nothing answers.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return "http://127.0.0.1:" + port;
    }

    sealed class UpdateServer : IDisposable
    {
        readonly HttpListener _http = new();
        public int Build = 2;
        public string Url { get; } = FreePort();
        public string Download => Url + "/SecureText/SecureText-1.1.ipa";

        public UpdateServer()
        {
            _http.Prefixes.Add(Url + "/");
            _http.Start();
            _ = Task.Run(Serve);
        }

        async Task Serve()
        {
            while (_http.IsListening)
            {
                var context = await _http.GetContextAsync();
                // Build is read on each request, so changing it between two checks changes the
                // answer without restarting the server.
                var json = $$"""{"version":"1.1","build":{{Build}},"platform":{"ios":{"url":"{{Download}}"} } }""";
                if (context.Request.Url!.AbsolutePath == "/SecureText/update.json")
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(json));
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }

        /// <summary>
        /// Closing the listener stops the one that Serve is waiting on.
        /// </summary>
        public void Dispose() => _http.Close();
    }

    [Fact]
    public void HelpCheckOffersNewerBuildAndInstallsOrCancels()
    {
        // With build 1 in the manifest the app reports itself current; setting it to 2 makes the
        // same server offer the update.
        using var server = new UpdateServer { Build = 1 };
        using var phone = Phone.WithPin(server.Url).Do("tap Help", "tap Check for updates");
        phone.WaitFor("You are already on the latest version.");

        server.Build = 2;
        phone.Do("tap Check for updates");
        phone.WaitFor(Offer);
        phone.Do("answer yes");
        phone.WaitFor("Update started. Install the downloaded package when ready.");
        Assert.Equal([new Uri(server.Download)], phone.Device.Browser.Opened);

        phone.Do("tap Check for updates");
        phone.WaitFor(Offer);
        phone.Do("answer no");
        Assert.DoesNotContain("(disabled)", phone.WaitFor("Update canceled."));
        Assert.Single(phone.Device.Browser.Opened);
    }

    [Fact]
    public void NoServerStartsQuietlyAndHelpSaysWhyNothingIsOffered()
    {
        using var phone = Phone.WithPin(FreePort()).Do("tap Help", "tap Check for updates");
        var screen = phone.WaitFor("Could not check updates right now.");
        Assert.DoesNotContain("!!!", screen);
        Assert.DoesNotContain("(disabled)", screen);

        using var unset = Phone.WithPin("").Do("tap Help", "tap Check for updates");
        Assert.DoesNotContain("(disabled)", unset.WaitFor("Update URL is not configured for this build."));
    }

    [Fact]
    public void StartOffersNewerBuildAndInstallOpensIt()
    {
        using var server = new UpdateServer();
        // This phone is not driven to any page first, so the offer can only come from the start-up
        // check.
        using var phone = new Phone(null, server.Url);
        phone.WaitFor(Offer);
        phone.Do("answer yes");
        Assert.Equal([new Uri(server.Download)], phone.Device.Browser.Opened);
    }
}
