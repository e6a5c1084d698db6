/*
 * Exercises the App.Telemetry helpers for HTTP fetching, file and in-memory downloads, Base32,
 * list comparison and the text holder, using a loopback HttpListener as the far end. LocalServer
 * takes a port from FreePort and serves its page table from one background thread until it is
 * disposed. Download completion callbacks arrive on other threads, so the tests poll for them with
 * WaitFor. Each test that needs a server creates its own inside a using block, so the listener is
 * closed even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Telemetry;
using Xunit;

namespace AcRaceMonitor.Tests
{
	/// <summary>
	/// A small HTTP server on 127.0.0.1 and a free port: GET of a known path gives its bytes,
	/// POST /echo answers "got:" + body, anything else is a 404 with a JSON body.
	/// </summary>
	sealed class LocalServer : IDisposable
	{
		readonly HttpListener listener = new HttpListener();
		/// <summary>
		/// Keys are absolute request paths with a leading slash, such as "/page", matched exactly
		/// against Url.AbsolutePath.
		/// </summary>
		readonly Dictionary<string, byte[]> pages;
		/// <summary>
		/// Ends in "/", so the tests append a bare name such as "page".
		/// </summary>
		public readonly string Url;

		public LocalServer(Dictionary<string, byte[]> pages)
		{
			this.pages = pages;
			// The port is released by FreePort before HttpListener claims it through this prefix.
			Url = "http://127.0.0.1:" + FreePort() + "/";
			listener.Prefixes.Add(Url);
			listener.Start();
			// A background thread does not keep the test process alive if Dispose is never
			// reached.
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public static int FreePort()
		{
			// Port 0 lets the OS pick a free port; reading LocalEndpoint after Start gives the
			// assigned number, and Stop frees it for the caller.
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		void Serve()
		{
			while (listener.IsListening) {
				HttpListenerContext c;
				// Once Dispose closes the listener, GetContext throws, and the catch ends this
				// thread quietly.
				try { c = listener.GetContext(); } catch { return; }
				byte[] body;
				// The echo route is checked before the page table, so a "/echo" key in pages would
				// never be served. StreamReader decodes as UTF-8 by default, so "Nürburgring"
				// comes back unchanged.
				if (c.Request.HttpMethod == "POST" && c.Request.Url.AbsolutePath == "/echo")
					body = Encoding.UTF8.GetBytes("got:" + new StreamReader(c.Request.InputStream).ReadToEnd());
				else if (!pages.TryGetValue(c.Request.Url.AbsolutePath, out body)) {
					// The JSON body is still written after the 404 status, so clients can read an
					// error payload from a failed request.
					c.Response.StatusCode = 404;
					body = Encoding.UTF8.GetBytes("{\"error\":\"missing\"}");
				}
				// The length is set before the first write, because HttpListener sends the headers
				// at that point.
				c.Response.ContentLength64 = body.Length;
				c.Response.OutputStream.Write(body, 0, body.Length);
				c.Response.Close();
			}
		}

		public void Dispose() { listener.Close(); }

		public static bool WaitFor(Func<bool> done)
		{
			// Gives up after 200 polls of 50 ms, about ten seconds. Calling done() once more after
			// the loop counts a condition that became true during the last sleep.
			for (int i = 0; i < 200 && !done(); i++) Thread.Sleep(50);
			return done();
		}
	}

	public class HttpFetchTests
	{
		[Fact]
		public async Task FetchesTextLinesJsonAndPostsAndReportsFailures()
		{
			using (var server = new LocalServer(new Dictionary<string, byte[]> {
				{ "/page", Encoding.UTF8.GetBytes("one\ntwo\r\n") },
				{ "/data", Encoding.UTF8.GetBytes("{\"lap\":42}") } }))
			{
				var text = await WebUtils.FetchTextAsync(server.Url + "page", 10);
				Assert.True(text.Succeeded);
				Assert.Equal("one\ntwo\r\n", text.Text);
				// "one\ntwo\r\n" splits on both kinds of line end and keeps the empty piece after
				// the final break, giving three entries.
				Assert.Equal(new[] { "one", "two", "" }, (await WebUtils.FetchLinesAsync(server.Url + "page", 10)).Lines);
				Assert.Equal(42, (int)WebUtils.FetchJson(server.Url + "data", out bool ok, false, 10)["lap"]);
				Assert.True(ok);
				Assert.Equal("one\ntwo\r\n", await HttpTextClient.FetchTextAsync(server.Url + "page"));
				Assert.Equal("got:{\"a\":\"N\u00fcrburgring\"}", await HttpTextClient.PostTextAsync(server.Url + "echo", "{\"a\":\"N\u00fcrburgring\"}"));
				// Bytes 120 and 121 are ASCII "x" and "y", so the echo is "got:xy".
				Assert.Equal("got:xy", await HttpTextClient.PostBytesAsync(server.Url + "echo", new byte[] { 120, 121 }));

				// 404: the text result fails, the JSON error body still comes back but ok is false.
				var missing = await WebUtils.FetchTextAsync(server.Url + "none", 10);
				Assert.False(missing.Succeeded);
				// The error text starts with the exception type in parentheses.
				Assert.StartsWith("(WebException)", missing.Error);
				Assert.False((await WebUtils.FetchLinesAsync(server.Url + "none", 10)).Succeeded);
				Assert.Equal("missing", (string)WebUtils.FetchJson(server.Url + "none", out ok, false, 10)["error"]);
				Assert.False(ok);
				Assert.Null(await HttpTextClient.FetchTextAsync(server.Url + "none"));
				Assert.Null(await HttpTextClient.PostTextAsync(server.Url + "none", "x"));
			}
		}

		[Fact]
		public async Task AClosedPortFailsEveryFetch()
		{
			// A port that FreePort has just released has no listener, so every call below gets a
			// refused connection rather than an HTTP status.
			string url = "http://127.0.0.1:" + LocalServer.FreePort() + "/page";
			var text = await WebUtils.FetchTextAsync(url, 10);
			Assert.False(text.Succeeded);
			Assert.NotNull(text.Error);
			Assert.Null(WebUtils.FetchJson(url, out bool ok, false, 10));
			Assert.False(ok);
			Assert.Null(await HttpTextClient.FetchTextAsync(url));
			Assert.Null(await HttpTextClient.PostBytesAsync(url, new byte[] { 1 }));
		}

		[Fact]
		public void AnUnknownHostGivesNullAndAnError()
		{
			// ".invalid" is a reserved top-level domain that never resolves.
			Assert.Null(HostResolver.ResolveIPv4("lap-board.invalid", out string error));
			Assert.NotNull(error);
		}
	}

	public class DownloadTests
	{
		/// <summary>
		/// 300000 bytes of i*7 truncated to a byte, so the content varies and a truncated or
		/// shifted copy fails the equality check.
		/// </summary>
		static readonly byte[] Payload = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();

		/// <summary>
		/// Asserts that DownloadFile accepted the request, waits for the completion callback, and
		/// returns null on success or the reported error otherwise. atLeast is the smallest body
		/// size accepted.
		/// </summary>
		static string Download(string url, string file, long atLeast)
		{
			bool? success = null;
			string error = null;
			Assert.True(WebUtils.DownloadFile(url, file, null, (s, e) => { error = e; success = s; }, atLeast, 10));
			Assert.True(LocalServer.WaitFor(() => success.HasValue));
			return success.Value ? null : error;
		}

		[Fact]
		public void DownloadFileSavesAllBytesAndReportsProgressAndCompletion()
		{
			// A GUID in the temp file name keeps parallel runs apart; finally deletes the file
			// whatever the outcome.
			string file = Path.Combine(Path.GetTempPath(), "dl-" + Guid.NewGuid().ToString("N"));
			using (var server = new LocalServer(new Dictionary<string, byte[]> { { "/file", Payload }, { "/empty", new byte[0] } }))
			try {
				long? total = null;
				bool? success = null;
				string error = null;
				// The progress callback fires with (p, got, all); total keeps the last reported
				// all, which must equal the full 300000 bytes.
				Assert.True(WebUtils.DownloadFile(server.Url + "file", file, (p, got, all) => total = all,
					(s, e) => { error = e; success = s; }, 1000, 10));
				Assert.True(LocalServer.WaitFor(() => success.HasValue));
				Assert.True(success.Value, error);
				Assert.Equal(Payload, File.ReadAllBytes(file));
				Assert.Equal(Payload.Length, total);

				// A file smaller than the size expected fails.
				success = null;
				// A minimum of 300001 bytes against a 300000-byte body makes a complete transfer
				// count as failure.
				Assert.True(WebUtils.DownloadFile(server.Url + "file", file, null, (s, e) => { error = e; success = s; }, Payload.Length + 1, 10));
				Assert.True(LocalServer.WaitFor(() => success.HasValue));
				Assert.False(success.Value);
				Assert.Equal("There was a problem downloading the file.", error);

				// An HTTP error fails even with an earlier download at the path; so does an empty file.
				Assert.NotNull(Download(server.Url + "none", file, 0));
				Assert.Equal("There was a problem downloading the file.", Download(server.Url + "empty", file, 1));
			} finally {
				File.Delete(file);
			}
		}

		[Fact]
		public void DataDownloaderGetsDataAndRefusesTooMuch()
		{
			using (var server = new LocalServer(new Dictionary<string, byte[]> {
				{ "/file", Payload }, { "/lines", Encoding.UTF8.GetBytes("a\r\nb") } }))
			{
				// The limit equals the payload size, so exactly 300000 bytes are accepted. The
				// downloader is reused below, after its first download completes.
				var dd = new DataDownloader(Payload.Length);
				Assert.Equal(DataDownloader.DownloadState.Idle, dd.GetState());
				Assert.True(dd.StartDownload(server.Url + "file", 10));
				Assert.True(LocalServer.WaitFor(() => dd.GetState() == DataDownloader.DownloadState.Completed));
				Assert.True(dd.HasCompleted2());
				Assert.Equal(Payload, dd.GetData2());

				Assert.True(dd.StartDownload(server.Url + "lines", 10));
				Assert.True(LocalServer.WaitFor(() => dd.HasCompleted2()));
				Assert.Equal("a\r\nb", dd.GetDataAsText2());
				// "a\r\nb" splits into two lines with no trailing empty entry.
				Assert.Equal(new[] { "a", "b" }, dd.GetDataLines());

				// A limit one byte below the payload size triggers the too-much-data failure.
				var small = new DataDownloader(Payload.Length - 1);
				Assert.True(small.StartDownload(server.Url + "file", 10));
				Assert.True(LocalServer.WaitFor(() => small.HasCompleted2()));
				Assert.Equal(DataDownloader.DownloadState.Failed, small.GetState());
				Assert.Equal("Too much data downloaded.", small.ErrorMessage);
				Assert.Null(small.GetData2());

				// A server that never answers: the timeout ends the download as cancelled.
				var silent = new TcpListener(IPAddress.Loopback, 0);
				silent.Start();
				var slow = new DataDownloader();
				Assert.True(slow.StartDownload("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/file", 1));
				Assert.True(LocalServer.WaitFor(() => slow.HasCompleted2()));
				Assert.Equal(DataDownloader.DownloadState.Cancelled, slow.GetState());
				silent.Stop();

				// After Shutdown the downloader stays Exiting and refuses new downloads.
				dd.Shutdown();
				Assert.Equal(DataDownloader.DownloadState.Exiting, dd.GetState());
				Assert.False(dd.StartDownload(server.Url + "file", 10));
			}
		}
	}

	public class Base32Tests
	{
		[Fact]
		public void RoundTripsWithItsOwnAlphabetAndRefusesOtherCharacters()
		{
			// One byte has 8 bits, which fill two 5-bit groups: two characters, padded with six
			// '=' to a full 8-character block.
			Assert.Equal("96======", Base32.EncodeBase32(new byte[] { 0xFF }));
			// Lengths 1 to 11 cover every remainder modulo 5, including 0 at 5 and 10, and inputs
			// spanning more than one block.
			for (int n = 1; n <= 11; n++) {
				byte[] data = Enumerable.Range(0, n).Select(i => (byte)(i * 37 + n)).ToArray();
				string text = Base32.EncodeBase32(data);
				Assert.Equal(0, text.Length % 8);
				// Padding is trimmed first, since '=' is not part of the alphabet.
				Assert.All(text.TrimEnd('='), c => Assert.Contains(c, Base32.Base32Alphabet));
				Assert.Equal(data, Base32.DecodeBase32(text));
			}
			Assert.Throws<ArgumentException>(() => Base32.DecodeBase32("AL"));
			Assert.Throws<ArgumentException>(() => Base32.DecodeBase32("ab"));
		}
	}

	public class ListUtilTests
	{
		[Fact]
		public void ClonesComparesAndPrintsLists()
		{
			var list = new List<int> { 1, 2 };
			var copy = ListUtil.CloneList(list);
			Assert.NotSame(list, copy);
			Assert.Equal(list, copy);
			Assert.Null(ListUtil.CloneList<int>(null, false));
			Assert.True(ListUtil.ListsEqual(list, copy));
			Assert.False(ListUtil.ListsEqual(list, new List<int> { 1 }));
			Assert.False(ListUtil.ListsEqual(list, null));
			Assert.True(ListUtil.ListsEqual<int>(null, null));
			// With these extra arguments, two null lists are expected to compare unequal.
			Assert.False(ListUtil.ListsEqual<int>(null, null, "both", false));
			Assert.Equal("1, 2", ListUtil.ListToString(copy));
			Assert.Equal("(empty)", ListUtil.ListToString(new List<int>()));
			Assert.Equal("(null)", ListUtil.ListToString<int>(null));
		}
	}

	public class TextHolderTests
	{
		[Fact]
		public void EmptyEqualAndDifferentTexts()
		{
			// Calls on this null reference must not throw, which C# allows only for extension
			// methods.
			TextHolder none = null;
			var empty = new TextHolder();
			var spa = new TextHolder("Spa");
			Assert.Null(none.GetText());
			Assert.True(none.IsEmpty() && empty.IsEmpty());
			Assert.False(empty.HasText());
			Assert.True(spa.HasText());
			Assert.Equal("Spa", new TextHolder(spa).GetText());
			Assert.True(spa.TextEquals(new TextHolder("Spa")));
			// TextEquals is case-sensitive and TextMatches is not, as the next two asserts show.
			Assert.False(spa.TextEquals("spa"));
			Assert.True(spa.TextMatches("spa"));
			Assert.True(spa.TextMatches(new TextHolder("SPA")));
			Assert.False(none.TextEquals(none));
			Assert.Equal(0, spa.CompareText("Spa"));
			// "Spa" sorts after "Monza" and before "Zandvoort".
			Assert.True(spa.CompareText(new TextHolder("Monza")) > 0);
			Assert.True(spa.CompareText("Zandvoort") < 0);
		}
	}
}
