/*
 * Exercises the built app end to end under mono. Serve-only mode is answered with raw HTTP through
 * Server, and the tests also check the exit codes for bad arguments and for a port already in use.
 * The update endpoint is backed by a local fake release server, and the windowed start is driven
 * by a fake browser script. Each run gets a fresh temp home, so tests share nothing but loopback
 * ports, and the fixed port 5218 can outlive a previous run.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text;
using Xunit;

public class AppTests {
    /// <summary>
    /// Sixty-four lowercase hex characters, the length of a SHA-256 digest written in hex, used as
    /// the sha256 field of every fake manifest.
    /// </summary>
    const string Hex = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    [Fact]
    public void ServeOnly_ServesPageAndAssetWithSecurityHeaders_HeadHasNoBody() {
        // Disposing the Server at the end of the test kills the app process.
        using var server = new Server();
        string page = server.Get("/");
        Assert.StartsWith("HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\n", page);
        Assert.Contains("Content-Security-Policy: default-src 'self'; script-src 'self';", page);
        Assert.Contains("X-Frame-Options: DENY\r\n", page);
        Assert.Contains("<title>轻图 CAD DXF 版</title>", page);
        Assert.Contains("Content-Type: text/javascript; charset=utf-8\r\n", server.Get("/assets/litecad.js"));
        string head = server.Get("/index.html", "HEAD");
        // A HEAD answer still carries the headers of the page. A Content-Length other than 0 shows
        // the length describes the page, and the trailing blank line shows no body follows.
        Assert.DoesNotContain("Content-Length: 0\r\n", head);
        Assert.EndsWith("\r\n\r\n", head);
    }

    [Fact]
    public void Refusals() {
        using var server = new Server();
        string Status(string response) => response.Split("\r\n")[0];
        Assert.Equal("HTTP/1.1 400 Bad Request", Status(server.Ask($"GET / HTTP/1.1\r\nHost: localhost:{server.Port}\r\n\r\n")));
        Assert.Equal("HTTP/1.1 403 Forbidden", Status(server.Get("/", headers: "Sec-Fetch-Site: cross-site\r\n")));
        Assert.Equal("HTTP/1.1 405 Method Not Allowed", Status(server.Get("/", "POST")));
        Assert.Equal("HTTP/1.1 404 Not Found", Status(server.Get("/editor.html")));
        // The traversal aims at the executable beside the served folder and must get 404, not the
        // file.
        Assert.Equal("HTTP/1.1 404 Not Found", Status(server.Get("/../LiteCAD-DXF.exe")));
        string start = $"GET / HTTP/1.1\r\nHost: 127.0.0.1:{server.Port}\r\nX-Pad: ";
        // PadRight grows the request to 8192 characters with no blank line ending the headers, so
        // the app has to refuse it with 431 rather than wait for more.
        Assert.Equal("HTTP/1.1 431 Request Header Fields Too Large", Status(server.Ask(start.PadRight(8192, 'a'))));
    }

    [Theory]
    [InlineData("--serve-only", "1024")]
    [InlineData("--serve-only", "5300", "--extra")]
    public void BadArguments_Exit2(params string[] args) => Assert.Equal(2, Mono.Run(Mono.App, args));

    [Fact]
    public void ServeOnly_PortInUse_Exits3() {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The listener keeps the port bound while the app tries to serve on it, and the app must
        // exit with 3.
        try { Assert.Equal(3, Mono.Run(Mono.App, "--serve-only", ((IPEndPoint)listener.LocalEndpoint).Port.ToString())); }
        finally { listener.Stop(); }
    }

    [Theory]
    [InlineData("200 OK", "{\"version\":\"0.2.0\",\"sha256\":\"" + Hex + "\"}", ",\"latest\":\"0.2.0\"")]
    [InlineData("200 OK", "{\"version\":\"0.2.0\",\"sha256\":\"" + Hex + "\",\"size\":1}", "")]
    [InlineData("404 Not Found", "{\"version\":\"0.2.0\",\"sha256\":\"" + Hex + "\"}", "")]
    public void UpdateCheck_AddsLatestOnlyFromAValidManifest(string status, string manifest, string latest) {
        var release = new TcpListener(IPAddress.Loopback, 0);
        release.Start();
        // The fake release server accepts connections until release.Stop makes the accept throw.
        // For each request it skips the header lines up to the blank one and then replies.
        // Content-Length uses manifest.Length, which equals the byte count because the manifest is
        // ASCII.
        _ = Task.Run(async () => {
            while (true) {
                using var client = await release.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var reader = new StreamReader(stream);
                while (await reader.ReadLineAsync() is { Length: > 0 }) { }
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: {manifest.Length}\r\nConnection: close\r\n\r\n{manifest}"));
            }
        });
        try {
            using var server = new Server(("LITECAD_MANIFEST_URL", $"http://127.0.0.1:{((IPEndPoint)release.LocalEndpoint).Port}/downloads/litecad/windows-update.json"));
            string answer = server.Get("/app-update.json");
            // The body is everything after the first blank line of the response.
            Assert.Equal("{\"current\":\"0.1.8\"" + latest + "}", answer.Substring(answer.IndexOf("\r\n\r\n") + 4));
        } finally { release.Stop(); }
    }

    [Fact, UnsupportedOSPlatform("windows")]
    public void WindowedStart_ServesPageToEdgeOn5218_ExitsWhenEdgeExits() {
        // The fake msedge.exe sits under XDG_DATA_HOME. It fetches the URL given as --app= with
        // curl, saves the page beside itself with a .page suffix, and exits.
        string home = Mono.NewHome(), edge = Path.Combine(home, "share/Microsoft/Edge/Application/msedge.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(edge)!);
        File.WriteAllText(edge, "#!/bin/sh\nfor a; do case \"$a\" in --app=*) curl -s \"${a#--app=}\" > \"$0.page\";; esac; done\n");
        File.SetUnixFileMode(edge, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Linux holds a port whose served connections it closed for about a minute: wait for an earlier run's.
        for (var clock = Stopwatch.StartNew(); ; Thread.Sleep(1000)) {
            try { var probe = new TcpListener(IPAddress.Loopback, 5218); probe.Start(); probe.Stop(); break; }
            catch (SocketException) when (clock.ElapsedMilliseconds < 90000) { }
        }
        // The app must return 0 on its own once the fake browser has exited.
        Assert.Equal(0, Mono.RunIn(home, Mono.App));
        Assert.Contains("<title>轻图 CAD DXF 版</title>", File.ReadAllText(edge + ".page"));
        // Once the app has ended, nothing listens on 5218, so connecting has to fail.
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 5218));
    }
}
