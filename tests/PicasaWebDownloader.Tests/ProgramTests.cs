/*
 * Runs Program.Main in-process with Console output captured, against a StubServer set as the
 * default web proxy, so requests to picasaweb.google.com reach the stub instead. Each test
 * instance builds its own temp root holding the stub's albums folder and the targets, adds photos
 * of random bytes, and compares the saved files byte for byte. Dispose stops the server and
 * deletes the whole root.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using PicasaWebStub;
using Xunit;

namespace PicasaWebDownloader.Tests
{
	/// <summary>
	/// Runs the program as a user does, against the PicasaWeb stand-in reached as its proxy. All
	/// tests are in this one class, so they never run at once on the shared Console.
	/// </summary>
	public class ProgramTests : IDisposable
	{
		/// <summary>
		/// A random name under the temp folder, so each test instance has its own albums and
		/// targets.
		/// </summary>
		private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private readonly StubServer server;

		public ProgramTests()
		{
			Directory.CreateDirectory(root);
			// Binding port 0 makes the OS pick a free port, which is read and released so the stub
			// can listen on it.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			server = new StubServer(Path.Combine(root, "albums"), port);
			server.Start();
			// The stub answers for any host, so the program's requests to picasaweb.google.com end
			// up here.
			WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
		}

		public void Dispose()
		{
			server.Stop();
			Directory.Delete(root, true);
		}

		private byte[] addPhoto(string user, string album, string name)
		{
			string folder = Directory.CreateDirectory(Path.Combine(root, "albums", user, album)).FullName;
			// 40000 random bytes, so a saved copy can only match if it was served from this exact
			// file.
			byte[] bytes = new byte[40000];
			Random.Shared.NextBytes(bytes);
			File.WriteAllBytes(Path.Combine(folder, name), bytes);
			return bytes;
		}

		private static string run(params string[] args)
		{
			// Console.Out is restored in finally, even when Main throws, so later tests print
			// normally.
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			try
			{
				Program.Main(args);
			}
			finally
			{
				Console.SetOut(console);
			}
			return output.ToString();
		}

		[Fact]
		public void NoOrTooManyArgumentsPrintTheUsage()
		{
			Assert.Contains("PicasaWebDownloader <url> [target]", run());
			Assert.Contains("PicasaWebDownloader <url> [target]", run("a", "b", "c"));
		}

		[Fact]
		public void AlbumAddressSavesEveryPhotoIntoANewTargetFolder()
		{
			byte[] first = addPhoto("joe", "Trip", "my pic.jpg");
			byte[] second = addPhoto("joe", "Trip", "sea.jpg");
			string target = Path.Combine(root, "out", "trip");

			string output = run("http://picasaweb.google.com/joe/Trip", target);

			Assert.Contains("All done.", output);
			Assert.Equal(first, File.ReadAllBytes(Path.Combine(target, "my pic.jpg")));
			Assert.Equal(second, File.ReadAllBytes(Path.Combine(target, "sea.jpg")));
		}

		[Fact]
		public void FeedAddressSavesEveryPhotoAndKeepsItsAuthkey()
		{
			byte[] first = addPhoto("joe", "5123", "a.jpg");
			byte[] second = addPhoto("joe", "5123", "b.jpg");
			string target = Path.Combine(root, "out");

			string output = run("http://picasaweb.google.com/data/feed/base/user/joe/albumid/5123?kind=photo&alt=rss&hl=en_US&access=public", target);

			Assert.Contains("All done.", output);
			Assert.Equal(first, File.ReadAllBytes(Path.Combine(target, "a.jpg")));
			Assert.Equal(second, File.ReadAllBytes(Path.Combine(target, "b.jpg")));
			// Album 999 has no folder, so the stub answers 404; the expected text shows the base
			// feed turned into the api feed with its authkey kept.
			Assert.Contains("Can't open feed http://picasaweb.google.com/data/feed/api/user/joe/albumid/999?kind=photo&authkey=Gv1-x2",
				run("http://picasaweb.google.com/data/feed/base/user/joe/albumid/999?kind=photo&authkey=Gv1-x2", target));
		}

		[Fact]
		public void NamesThatExistInTheTargetFolderAreNumbered()
		{
			byte[] bytes = addPhoto("joe", "Trip", "a.jpg");
			string target = Path.Combine(root, "out");

			// The first run saves a.jpg; the second and third find it taken and save a (2).jpg and
			// a (3).jpg.
			for (int i = 0; i < 3; i++)
				run("http://picasaweb.google.com/joe/Trip", target);

			// In ordinal order a space (0x20) sorts before a dot (0x2E), so "a (2).jpg" comes
			// before "a.jpg".
			Assert.Equal(new[] { "a (2).jpg", "a (3).jpg", "a.jpg" }, Directory.GetFiles(target).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
			foreach (string file in Directory.GetFiles(target))
				Assert.Equal(bytes, File.ReadAllBytes(file));
		}

		[Fact]
		public void ErrorsAreReported()
		{
			Assert.Contains("Unrecognized PicasaWeb URL http://example.com/joe/Trip", run("http://example.com/joe/Trip"));

			Assert.Contains("Can't open feed http://picasaweb.google.com/data/feed/api/user/joe/album/Nope?kind=photo&authkey=Gv1-x2",
				run("http://picasaweb.google.com/joe/Nope?authkey=Gv1-x2", Path.Combine(root, "out")));

			// An empty album folder gives a feed with no entries.
			Directory.CreateDirectory(Path.Combine(root, "albums", "joe", "Empty"));
			Assert.Contains("No images found in feed!", run("http://picasaweb.google.com/joe/Empty", Path.Combine(root, "out")));

			// A plain file where a folder is expected makes root/file/sub impossible to create.
			File.WriteAllText(Path.Combine(root, "file"), "");
			Assert.Contains("Can't create target folder", run("http://picasaweb.google.com/joe/Trip", Path.Combine(root, "file", "sub")));
		}
	}
}
