/*
 * Finds the built app and setup executables relative to the test output folder and runs them under
 * mono with a throwaway HOME, so runs never use the real profile. Start builds the process, and
 * Run and RunIn wait up to a minute for the exit code. ErrorsIn collects stderr instead. Server
 * combines FreePort and Start to keep the app serving in serve-only mode for the length of a test,
 * and kills it on Dispose.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

/// <summary>Runs the built programs under mono, each with HOME and XDG_DATA_HOME in a temp folder.</summary>
static class Mono {
    /// <summary>
    /// Four levels up from the test output folder (for example tests/bin/Debug/net8.0/) reaches the
    /// folder that holds the test and app projects.
    /// </summary>
    static readonly string Bin = Path.Combine(AppContext.BaseDirectory, "../../../..");
    /// <summary>
    /// The parent of the target framework folder is the build configuration, such as Debug, so the
    /// app and setup are taken from the same configuration as the tests.
    /// </summary>
    static readonly string Config = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    public static readonly string App = Path.GetFullPath(Path.Combine(Bin, "LiteCAD-DXF/bin", Config, "net48/LiteCAD-DXF.exe"));
    public static readonly string Setup = Path.GetFullPath(Path.Combine(Bin, "LiteCAD-DXF-Setup/bin", Config, "net48/LiteCAD-DXF-Setup.exe"));

    /// <summary>
    /// Each call creates a new, uniquely named folder under the system temp folder.
    /// </summary>
    public static string NewHome() => Directory.CreateTempSubdirectory("litecad-home-").FullName;

    public static Process Start(string exe, string home, (string, string)[] environment, params string[] args) =>
        Process.Start(Info(exe, home, environment, args))!;

    static ProcessStartInfo Info(string exe, string home, (string, string)[] environment, string[] args) {
        // UseShellExecute must be false for Environment and stream redirection to apply.
        var info = new ProcessStartInfo("mono") { UseShellExecute = false };
        info.ArgumentList.Add(exe);
        foreach (string arg in args) info.ArgumentList.Add(arg);
        info.Environment["HOME"] = home;
        // Installs and the fake browser are placed under home/share, which the programs see
        // through XDG_DATA_HOME.
        info.Environment["XDG_DATA_HOME"] = Path.Combine(home, "share");
        // Caller entries are applied last, so they can override HOME or XDG_DATA_HOME.
        foreach (var (name, value) in environment) info.Environment[name] = value;
        return info;
    }

    public static int Run(string exe, params string[] args) => RunIn(NewHome(), exe, args);

    public static int RunIn(string home, string exe, params string[] args) {
        using var process = Start(exe, home, [], args);
        // A timeout fails the assertion but leaves the process running.
        Assert.True(process.WaitForExit(60000), "still running: " + string.Join(" ", args));
        return process.ExitCode;
    }

    /// <summary>What a run and the processes it started wrote to stderr, once all of them have ended.</summary>
    public static string ErrorsIn(string home, string exe, params string[] args) {
        var info = Info(exe, home, [], args);
        info.RedirectStandardError = true;
        using var process = Process.Start(info)!;
        // ReadToEnd completes only when every holder of the stderr pipe has closed it, including
        // children that inherited it. Waiting on the read therefore also waits for those children,
        // which waiting for the process exit alone would not.
        var errors = process.StandardError.ReadToEndAsync();
        Assert.True(errors.Wait(60000), "still running: " + string.Join(" ", args));
        return errors.Result;
    }

    public static int FreePort() {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the system pick a free port. Once the listener stops, the port is free
        // again, but another socket could take it before the app binds.
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>The app in serve-only mode on a free loopback port, asked with raw HTTP.</summary>
sealed class Server : IDisposable {
    /// <summary>
    /// Chosen once per Server and used both for the app's argument and for every request.
    /// </summary>
    public readonly int Port = Mono.FreePort();
    readonly Process process;

    public Server(params (string, string)[] environment) {
        process = Mono.Start(Mono.App, Mono.NewHome(), environment, "--serve-only", Port.ToString());
        // Polls every 100 ms for up to 20 seconds. The first connection that succeeds shows the
        // app is listening, and it is closed at once.
        for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < 20000; Thread.Sleep(100)) {
            try { using (new TcpClient("127.0.0.1", Port)) return; } catch (SocketException) { }
        }
        throw new TimeoutException("the app did not serve on port " + Port);
    }

    public string Ask(string request) {
        using var client = new TcpClient("127.0.0.1", Port);
        var stream = client.GetStream();
        stream.Write(Encoding.UTF8.GetBytes(request));
        // ReadToEnd returns only when the app closes the connection. No request sends Connection:
        // close, so this depends on the app closing after a single response.
        return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
    }

    /// <summary>
    /// Each extra header must end with \r\n, and the final \r\n closes the header block.
    /// </summary>
    public string Get(string path, string method = "GET", string headers = "") =>
        Ask($"{method} {path} HTTP/1.1\r\nHost: 127.0.0.1:{Port}\r\n{headers}\r\n");

    public void Dispose() { process.Kill(); process.Dispose(); }
}
