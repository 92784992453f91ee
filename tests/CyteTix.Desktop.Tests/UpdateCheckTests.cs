/*
 * Tests the update-check bridge handler, which reads a version feed from the address in
 * NORREMEX_HMI_UPDATE_URL and compares it with the running assembly version. A one-shot local HTTP
 * server serves the feed, and a port with nothing listening stands in for a feed that cannot be
 * read.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

[Collection(nameof(OneAtATime))]
public class UpdateCheckTests
{
    private static readonly string Running = typeof(Workspace).Assembly.GetName().Version.ToString();

    [Theory]
    [InlineData("1.1.0", true)]
    [InlineData("1.0.0.0", false)]
    public async Task FeedIsComparedWithTheRunningVersion(string latest, bool newer)
    {
        var (answer, record) = await Check(Feed($"{{\"version\":\"{latest}\",\"url\":\"http://127.0.0.1/studio.zip\"}}"));

        Assert.Equal($"{{\"running\":\"{Running}\",\"latest\":\"{latest}\",\"newer\":{(newer ? "true" : "false")},\"url\":\"http://127.0.0.1/studio.zip\"}}", answer);
        Assert.Empty(record);
    }

    [Fact]
    public async Task FeedThatCannotBeReadIsAnErrorAndRecorded()
    {
        // A port that was free a moment ago most likely has nothing listening, so the request
        // fails, and the handler answers an error and logs a warning.
        var (answer, record) = await Check($"http://127.0.0.1:{FreePort()}/latest.json");

        Assert.Equal($"{{\"running\":\"{Running}\",\"error\":\"the update feed could not be read\"}}", answer);
        Assert.Contains("warn   shell      The update feed could not be read.", record);
    }

    [Fact]
    public async Task NoAddressIsAnError()
    {
        var (answer, record) = await Check(null);

        Assert.Equal($"{{\"running\":\"{Running}\",\"error\":\"no update address is set\"}}", answer);
        Assert.Empty(record);
    }

    private static async Task<(string Answer, string Record)> Check(string address)
    {
        var page = new StandInWebView();
        var log = Sandbox.Log();
        UpdateCheckBridge.Register(page, log);
        // The address is set just before the call and cleared afterwards, so it does not carry
        // over into other tests.
        Environment.SetEnvironmentVariable("NORREMEX_HMI_UPDATE_URL", address);
        try
        {
            return (await page.InvokeAsync(UpdateCheckBridge.CheckHandler, null), Sandbox.Read(log));
        }
        finally
        {
            Environment.SetEnvironmentVariable("NORREMEX_HMI_UPDATE_URL", null);
        }
    }

    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        // Binding to port 0 makes the system pick a free port, and disposing the listener on
        // return releases it for the caller to use.
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>
    /// Serves the body once on 127.0.0.1 and answers with the feed's address.
    /// </summary>
    private static string Feed(string body)
    {
        var address = $"http://127.0.0.1:{FreePort()}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(address);
        listener.Start();
        // The server answers a single request on a background task and then disposes the listener,
        // so each feed is served only once.
        _ = Task.Run(async () =>
        {
            using (listener)
            {
                var context = await listener.GetContextAsync();
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
        return address + "latest.json";
    }
}
