/*
 * Drives the built downloader end to end and checks what it prints, its exit code, the joined
 * video and that it leaves no temp folder behind. The listener thread reads the playlist field on
 * each request, so Start sets it before launching the program. Finish must follow Start: it drains
 * output, waits, then asserts, and AssertSaved then inspects the saved file.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

// Starts bin/M3U8-Downloader.exe under mono in a new folder holding tsMuxeR.exe, with WINDIR at stubs/,
// and serves the playlist at /media/list.m3u8 and the parts of data/ at /media/partN.ts.
public class DownloaderTests : IDisposable {
	/// <summary>
	/// Five folders above the test assembly's folder, taken as the repository root holding bin/,
	/// stubs/ and tests/.
	/// </summary>
	static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
	static readonly string Data = Path.Combine(Root, "tests/M3U8-Downloader.Tests/data");
	readonly string dir = Directory.CreateTempSubdirectory().FullName;
	readonly HttpListener server = new HttpListener();
	readonly string host;
	string? playlist;

	public DownloaderTests() {
		// Port 0 lets the OS choose a free port; it is released at once so HttpListener can bind
		// it.
		var free = new TcpListener(IPAddress.Loopback, 0);
		free.Start();
		host = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
		free.Stop();
		server.Prefixes.Add(host + "/");
		server.Start();
		Task.Run(() => {
			while (true) {
				var context = server.GetContext();
				string path = context.Request.Url!.AbsolutePath;
				// Substring(6) keeps the leading slash, so /media/part0.ts reads Data/part0.ts; a
				// null playlist or a missing part answers 404.
				byte[]? body = path == "/media/list.m3u8" ? (playlist == null ? null : Encoding.ASCII.GetBytes(playlist))
					: path.StartsWith("/media/") && File.Exists(Data + path.Substring(6)) ? File.ReadAllBytes(Data + path.Substring(6)) : null;
				if (body == null) context.Response.StatusCode = 404;
				else context.Response.OutputStream.Write(body);
				context.Response.Close();
			}
		});
		// Each test owns its own copy, so deleting or moving it leaves bin/ untouched.
		File.Copy(Path.Combine(Root, "bin/tsMuxeR.exe"), Path.Combine(dir, "tsMuxeR.exe"));
	}

	public void Dispose() {
		server.Close();
		Directory.Delete(dir, true);
	}

	Process Start(string playlist, params string[] args) {
		this.playlist = playlist;
		var start = new ProcessStartInfo("mono") { WorkingDirectory = dir, RedirectStandardOutput = true };
		start.ArgumentList.Add(Path.Combine(Root, "bin/M3U8-Downloader.exe"));
		// Only the literal URL is replaced, so other arguments such as the ftp address pass
		// unchanged.
		foreach (string arg in args) start.ArgumentList.Add(arg.Replace("URL", host + "/media/list.m3u8"));
		start.Environment["WINDIR"] = Path.Combine(Root, "stubs");
		return Process.Start(start)!;
	}

	string Finish(Process program) {
		// Reading all output before WaitForExit keeps a full pipe from stalling the child.
		string output = program.StandardOutput.ReadToEnd();
		Assert.True(program.WaitForExit(60000));
		Assert.Equal(0, program.ExitCode);
		// Holds in error cases too, since Finish is used by every test.
		Assert.Empty(Directory.GetDirectories(dir, "temp*"));
		return output;
	}

	// the video holds the packets of both parts and the explorer stand-in listed its folder
	void AssertSaved(string output, string name) {
		Assert.Contains("Done!", output);
		Assert.Contains("Explorer opens " + dir + ":\n", output);
		Assert.Contains("\n" + name + "\n", output);
		long length = new FileInfo(Path.Combine(dir, name)).Length;
		// Longer than one part means both were joined; a multiple of 188 means only whole TS
		// packets were written.
		Assert.True(length > new FileInfo(Path.Combine(Data, "part0.ts")).Length, "length " + length);
		Assert.Equal(0, length % 188);
	}

	[Fact]
	public void CommandLineDownloadJoinsThePartsIntoTheNamedFile() {
		string output = Finish(Start("#EXTM3U\n#EXTINF:1,\npart0.ts\n#EXTINF:1,\npart1.ts\n#EXT-X-ENDLIST\n", "URL", "out.mp4"));
		AssertSaved(output, "out.mp4");
	}

	[Fact]
	public void BrowserModeAnswersThePageAndSavesUnderAFreeVideoName() {
		// A taken video.mp4 makes video1.mp4 the expected free name.
		File.WriteAllText(Path.Combine(dir, "video.mp4"), "old");
		Directory.CreateDirectory(Path.Combine(dir, "tsMuxeR"));
		File.Move(Path.Combine(dir, "tsMuxeR.exe"), Path.Combine(dir, "tsMuxeR/tsMuxeR.exe"));
		var program = Start("part0.ts\npart1.ts\n");
		TcpClient? client = null;
		// Retries every 200 ms while the program opens port 25430; at i = 50 the filter fails and
		// the exception ends the test.
		for (int i = 0; client == null; i++) {
			try { client = new TcpClient("127.0.0.1", 25430); }
			catch (SocketException) when (i < 50) { Thread.Sleep(200); }
		}
		using (client) {
			// The request path carries the full playlist URL after the first slash.
			client.GetStream().Write(Encoding.ASCII.GetBytes("GET /" + host + "/media/list.m3u8 HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"));
			string response = new StreamReader(client.GetStream()).ReadToEnd();
			Assert.StartsWith("HTTP/1.1 200 OK", response);
			Assert.Contains("Downloading your file", response);
		}
		AssertSaved(Finish(program), "video1.mp4");
		Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "video.mp4")));
	}

	[Theory]
	[InlineData("/media/part0.ts\n/media/part1.ts\n")]
	[InlineData("HOST/media/part0.ts\nHOST/media/part1.ts\n")]
	public void PartLinksAreFetchedFromWhereTheyPoint(string links) {
		// Covers links relative to the server root and absolute links.
		AssertSaved(Finish(Start(links.Replace("HOST", host), "URL", "out.mp4")), "out.mp4");
	}

	[Theory]
	[InlineData(false, "part0.ts\n", "URL out.mp4", "Please download tsMuxeR")]
	[InlineData(true, "part0.ts\n", "URL", "Usage: M3U8-Downloader")]
	[InlineData(true, "part0.ts\n", "ftp://127.0.0.1/list.m3u8 out.mp4", "Invalid url")]
	[InlineData(true, null, "URL out.mp4", "could not download")]
	[InlineData(true, "#EXTM3U\nlow/list.m3u8\npart0.ts\n", "URL out.mp4", "m3u8 lists Unsupported or no .ts files present")]
	[InlineData(true, "#EXTM3U\n#EXT-X-ENDLIST\n", "URL out.mp4", "Unsupported m3u8 format")]
	[InlineData(true, "part0.ts\npart9.ts\n", "URL out.mp4", "could not download 1 of 2 parts")]
	public void ErrorsAreToldAndLeaveNoTempFolder(bool tsMuxeR, string? playlist, string args, string message) {
		// Removing the copy exercises the missing-tsMuxeR message.
		if (!tsMuxeR) File.Delete(Path.Combine(dir, "tsMuxeR.exe"));
		// A null playlist is stored as is, so the server answers 404.
		Assert.Contains(message, Finish(Start(playlist!, args.Split(' '))));
	}
}
