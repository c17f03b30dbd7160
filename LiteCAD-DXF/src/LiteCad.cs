/*
 * Runs a small HTTP server on the loopback address that serves a bundled web app from the "web"
 * folder beside the executable, then opens it in an Edge app window and exits when that Edge
 * process ends. A named mutex stops a second desktop launch, and "--serve-only PORT" runs only the
 * server, blocking on the listener thread. Each accepted connection answers a single request on
 * the thread pool, and a shared semaphore limits how many run at once. The "/app-update.json"
 * route pairs the built-in version with one read from a remote manifest through a lock-guarded
 * cache.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

[assembly: System.Reflection.AssemblyFileVersion(ReleaseInfo.FileVersion)]

internal static class LiteCad {
    private const string Title = "轻图 CAD · DXF 版";
    private const string Guard = "Local\\SolreNex.LiteCAD-DXF";
    private const int DefaultPort = 5218;
    private const string ManifestUrl = "https://litecad-updates.example/downloads/litecad/windows-update.json";
    private const string Security = "Content-Security-Policy: default-src 'self'; script-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' blob: data:; font-src 'self' data:; worker-src 'self'; connect-src 'self' https: http://127.0.0.1:* http://localhost:*; object-src 'none'; frame-ancestors 'none'; base-uri 'none'; form-action 'none'\r\nX-Content-Type-Options: nosniff\r\nX-Frame-Options: DENY\r\nReferrer-Policy: no-referrer\r\nCross-Origin-Resource-Policy: same-origin\r\n";
    /// <summary>
    /// Accepts only an object holding "version" then "sha256" in that order, with a three-part
    /// version of up to four digits per part and 64 lowercase hex digits; any extra key or other
    /// order fails.
    /// </summary>
    private static readonly Regex ManifestPattern = new Regex("\\A\\s*\\{\\s*\"version\"\\s*:\\s*\"([0-9]{1,4}\\.[0-9]{1,4}\\.[0-9]{1,4})\"\\s*,\\s*\"sha256\"\\s*:\\s*\"[a-f0-9]{64}\"\\s*\\}\\s*\\z", RegexOptions.CultureInvariant);
    private static readonly object UpdateLock = new object();
    /// <summary>
    /// Expiry time and cached result are shared by request threads and written only while
    /// UpdateLock is held.
    /// </summary>
    private static DateTime updateExpires = DateTime.MinValue;
    private static string cachedUpdate;
    /// <summary>
    /// At most 12 connections are handled at once; any extra connection is closed immediately
    /// rather than queued.
    /// </summary>
    private static readonly SemaphoreSlim Clients = new SemaphoreSlim(12);
    /// <summary>
    /// Allows only flat file names directly under /assets, because no pattern admits a slash.
    /// </summary>
    private static readonly Regex Asset = new Regex("^/assets/(?:[A-Za-z0-9_.-]+\\.(?:js|css)|litecad-icon-[A-Za-z0-9_-]+\\.svg|litecad-window-[A-Za-z0-9_-]+\\.png)$", RegexOptions.CultureInvariant);
    private static readonly string WebRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web"));
	[STAThread]
	private static int Main(string[] args)
	{
		int port = DefaultPort;
		// "--serve-only 80" fails the range check, so serveOnly is false, and because arguments
		// were given the next line returns 2.
		bool serveOnly = args.Length == 2 && args[0] == "--serve-only" && int.TryParse(args[1], out port) && port > 1024 && port < 65536;
		if (!serveOnly && args.Length != 0) { return 2; }
		Mutex mutex = null;
		TcpListener server = null;
		try {
			bool created;
			if (!serveOnly) {
				// If created is false, another process already holds this name, so this launch
				// only shows a notice.
				mutex = new Mutex(true, Guard, out created);
				if (!created) { Notice("轻图 CAD 已启动，请从任务栏切回应用。"); return 0; }
			}
			if (!File.Exists(Path.Combine(WebRoot, "index.html"))) { throw new IOException("程序文件不完整，请重新安装。"); }
			string edge = serveOnly ? null : FindEdge();
			if (!serveOnly && edge == null) { throw new IOException("找不到 Microsoft Edge。请安装或更新 Edge 后再打开。"); }
			server = new TcpListener(IPAddress.Loopback, port);
			// If the port is already bound, Start throws SocketException, which is reported below
			// with exit code 3.
			server.ExclusiveAddressUse = true;
			server.Start(16);
			// The same host string builds the app URL and is the exact Host value that Handle
			// requires.
			string host = "127.0.0.1:" + port;
			Thread listener = new Thread(delegate() {
				try {
					while (true) {
						TcpClient client = server.AcceptTcpClient();
						// Wait(0) never blocks, and every successful wait is matched by the
						// Release in the worker's finally.
						if (!Clients.Wait(0)) { client.Close(); continue; }
						ThreadPool.QueueUserWorkItem(delegate(object _) { try { Handle(client, host); } finally { Clients.Release(); } });
					}
				} catch (SocketException) { } catch (ObjectDisposedException) { }
			});
			// As a background thread, it does not keep the process alive after Main returns.
			listener.IsBackground = true;
			listener.Start();
			if (serveOnly) { listener.Join(); return 0; }
			string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolreNex", "LiteCAD-DXF-data", "Edge");
			Directory.CreateDirectory(profile);
			// The separate user-data directory keeps this window's storage in its own profile
			// folder.
			string arguments = "--app=http://" + host + "/ --user-data-dir=\"" + profile + "\" --no-first-run --no-default-browser-check --disable-background-mode --disable-extensions --disable-background-networking";
			using (Process process = Process.Start(new ProcessStartInfo(edge, arguments) { UseShellExecute = false })) {
				if (process == null) { throw new IOException("无法启动 Edge 应用窗口。"); }
				// The app's lifetime follows this Edge process, and the finally block stops the
				// server afterwards.
				process.WaitForExit();
			}
			return 0;
		} catch (SocketException) {
			if (!serveOnly) { Notice("本地端口已占用。轻图 CAD 没有连接第三方页面，请关闭占用端口的程序再试。"); }
			return 3;
		} catch (Exception error) {
			// Only IOException text is shown, because the messages thrown above are written for
			// the user.
			if (!serveOnly) { Notice(error is IOException ? error.Message : "无法启动轻图 CAD，请重试或重新安装。"); }
			return 1;
		} finally {
			if (server != null) { server.Stop(); }
			if (mutex != null) { mutex.Dispose(); }
		}
	}
	/// <summary>
	/// Looks in three install roots in order and returns the first msedge.exe found, or null if
	/// there is none.
	/// </summary>
	private static string FindEdge() {
		string[] roots = { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) };
		for (int i = 0; i < roots.Length; i++) {
			string root = roots[i];
			if (string.IsNullOrEmpty(root)) { continue; }
			string path = Path.Combine(root, "Microsoft", "Edge", "Application", "msedge.exe");
			if (File.Exists(path)) { return path; }
		}
		return null;
	}
	private static void Handle(TcpClient client, string host) {
		using (client) {
			try {
				// Timeouts are in milliseconds; a stalled peer raises IOException, which is
				// swallowed below.
				client.ReceiveTimeout = 1600; client.SendTimeout = 3500;
				using (NetworkStream stream = client.GetStream()) {
					// The 8 KiB buffer limits the request head, and any request body is never
					// read.
					byte[] buffer = new byte[0x2000]; int length = 0;
					while (length < buffer.Length) {
						int read = stream.Read(buffer, length, buffer.Length - length); if (read < 1) { return; }
						int end = length + read, marker = -1;
						// The scan restarts three bytes before the new data so that a split
						// terminator is still found: after 10 bytes ending "\r\n\r" plus one more
						// byte "\n", scanning starts at 7 and finds the marker at 7.
						for (int i = Math.Max(0, length - 3); i + 3 < end; i++) { if (buffer[i] == 13 && buffer[i + 1] == 10 && buffer[i + 2] == 13 && buffer[i + 3] == 10) { marker = i; break; } }
						length = end; if (marker < 0) { continue; }
						string[] headers = Encoding.ASCII.GetString(buffer, 0, marker).Split(new string[] { "\r\n" }, StringSplitOptions.None);
						string[] parts = headers[0].Split(' ');
						if (parts.Length != 3 || !headers.Skip(1).Any(delegate(string entry) { return string.Equals(entry.TrimEnd(), "Host: " + host, StringComparison.OrdinalIgnoreCase); })) {
							Send(stream, "400 Bad Request", "text/plain", new byte[0], false); return;
						}
						// Requests marked cross-site or same-site are refused, while requests
						// without this header pass.
						if (headers.Skip(1).Any(delegate(string entry) { return entry.StartsWith("Sec-Fetch-Site:", StringComparison.OrdinalIgnoreCase) && !new[] { "none", "same-origin" }.Contains(entry.Substring(15).Trim()); })) {
							Send(stream, "403 Forbidden", "text/plain", new byte[0], false); return;
						}
						bool head = parts[0] == "HEAD";
						if (!head && parts[0] != "GET") { Send(stream, "405 Method Not Allowed", "text/plain", new byte[0], false); return; }
						string target = parts[1], type;
						if (target == "/app-update.json") {
							// HEAD skips the network fetch, so its Content-Length matches the
							// shorter body without "latest".
							string latest = head ? null : GetNewestVersion();
							// latest holds only digits and dots from ParseManifest, so it is
							// inserted without escaping.
							string payload = "{\"current\":\"" + ReleaseInfo.Version + "\"" + (latest == null ? "" : ",\"latest\":\"" + latest + "\"") + "}";
							Send(stream, "200 OK", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(payload), head); return;
						}
						if (target == "/favicon.ico") { type = "image/x-icon"; }
						else if (target == "/" || target == "/index.html") { target = "/index.html"; type = "text/html; charset=utf-8"; }
						else if (Asset.IsMatch(target)) { type = target.EndsWith(".js", StringComparison.Ordinal) ? "text/javascript; charset=utf-8" : target.EndsWith(".svg", StringComparison.Ordinal) ? "image/svg+xml" : target.EndsWith(".png", StringComparison.Ordinal) ? "image/png" : "text/css; charset=utf-8"; }
						else { Send(stream, "404 Not Found", "text/plain", new byte[0], head); return; }
						// Adding the separator to the prefix check rejects sibling folders such as
						// "web2" and any path that resolves outside WebRoot.
						string full = Path.GetFullPath(Path.Combine(WebRoot, target.Substring(1)));
						if (!full.StartsWith(WebRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(full)) {
							Send(stream, "404 Not Found", "text/plain", new byte[0], head); return;
						}
						Send(stream, "200 OK", type, File.ReadAllBytes(full), head);
						return;
					}
					// Reached only when 8 KiB fill up without a blank line ending the headers.
					Send(stream, "431 Request Header Fields Too Large", "text/plain", new byte[0], false);
				}
			} catch (IOException) {
			} catch (SocketException) {
			}
		}
	}
	private static string ParseManifest(string json) {
		Match match = ManifestPattern.Match(json);
		Version version;
		if (!match.Success || !Version.TryParse(match.Groups[1].Value, out version)) { return null; }
		// Normalizes the text, so "01.2.003" becomes "1.2.3".
		return version.ToString(3);
	}
	private static string FetchNewestVersion() {
		// An environment variable, when set, overrides the built-in manifest URL.
		HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Environment.GetEnvironmentVariable("LITECAD_MANIFEST_URL") ?? ManifestUrl);
		// Redirects are not followed, so a 3xx response fails the OK check below and gives null.
		request.Method = "GET"; request.AllowAutoRedirect = false; request.Timeout = 3500; request.ReadWriteTimeout = 2500;
		request.UseDefaultCredentials = false; request.Credentials = null; request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
		try {
			using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
				// An unknown length (-1) passes here, and the read loop enforces the limit
				// instead.
				if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 1024) { return null; }
				using (Stream stream = response.GetResponseStream()) {
					// One byte over the limit lets count > 1024 detect a body that is too large.
					byte[] buffer = new byte[1025]; int count = 0; if (stream == null) { return null; }
					Stopwatch clock = Stopwatch.StartNew();
					while (count < buffer.Length) {
						int read = stream.Read(buffer, count, buffer.Length - count);
						if (read < 1) { break; }
						count += read;
						// Caps the total read time on top of the timeout for each read.
						if (clock.ElapsedMilliseconds > 3500) { return null; }
					}
					return count > 1024 ? null : ParseManifest(Encoding.UTF8.GetString(buffer, 0, count));
				}
			}
		} catch (WebException error) {
			// Closing the error response releases its connection.
			if (error.Response != null) { error.Response.Close(); }
			return null;
		} catch (IOException) {
			return null;
		}
	}
	private static string GetNewestVersion() {
		// If another thread is already fetching, returns null at once instead of waiting, so the
		// reply omits "latest".
		if (!Monitor.TryEnter(UpdateLock)) { return null; }
		try {
			if (DateTime.UtcNow < updateExpires) { return cachedUpdate; }
			cachedUpdate = FetchNewestVersion();
			// Failures are cached for 20 seconds and successes for 60, so an unreachable server is
			// tried again sooner.
			updateExpires = DateTime.UtcNow.AddSeconds(cachedUpdate == null ? 20 : 60);
		} finally {
			Monitor.Exit(UpdateLock);
		}
		return cachedUpdate;
	}
	private static void Send(NetworkStream wire, string status, string type, byte[] body, bool head) {
		// Every response closes the connection and carries the security headers, and
		// Content-Length gives the body size even for HEAD.
		byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + type + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\nCache-Control: no-cache\r\n" + Security + "\r\n");
		wire.Write(header, 0, header.Length); if (!head && body.Length > 0) { wire.Write(body, 0, body.Length); }
	}
	private static void Notice(string message) { MessageBox.Show(message, Title, MessageBoxButtons.OK, MessageBoxIcon.Information); }
}
/// <summary>
/// FileVersion feeds the assembly attribute, and Version is reported as "current".
/// </summary>
internal static class ReleaseInfo {
    internal const string Version = "0.1.8";
    internal const string FileVersion = "0.1.8.0";
}
