// Stands in for the PicasaWeb servers, which can't be reached from here. It serves the albums of
// a folder laid out as <albums folder>/<user>/<album>/<photo files>: each album's Atom feed at
// /data/feed/api/user/<user>/album/<album> (or albumid/<album>) and each photo at
// /photos/<user>/<album>/<file>. The program reaches it as its HTTP proxy.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace PicasaWebStub
{
	public class StubServer
	{
		private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";

		private readonly HttpListener listener = new HttpListener();
		private readonly string albumsFolder;

		public StubServer(string albumsFolder, int port)
		{
			this.albumsFolder = albumsFolder;
			// Any host: requests sent through a proxy name the host they are meant for.
			listener.Prefixes.Add("http://*:" + port + "/");
		}

		public void Start()
		{
			listener.Start();
			new Thread(serve) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			listener.Close();
		}

		private void serve()
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (Exception)
				{
					// The listener was stopped.
					return;
				}
				answer(context);
			}
		}

		private void answer(HttpListenerContext context)
		{
			Uri url = context.Request.Url;
			string[] parts = url.AbsolutePath.Split('/').Select(Uri.UnescapeDataString).ToArray();
			// /photos/<user>/<album>/<file>
			string photo = (parts.Length == 5 && parts[1] == "photos") ? Path.Combine(albumsFolder, parts[2], parts[3], parts[4]) : null;
			byte[] body = null;
			// /data/feed/api/user/<user>/album/<album> or /data/feed/api/user/<user>/albumid/<album>
			if (parts.Length == 8 && String.Join("/", parts, 0, 5) == "/data/feed/api/user" && (parts[6] == "album" || parts[6] == "albumid"))
				body = feed(context.Request.LocalEndPoint, parts[5], parts[7]);
			else if (photo != null && File.Exists(photo))
				body = File.ReadAllBytes(photo);

			HttpListenerResponse resp = context.Response;
			resp.StatusCode = (body != null) ? 200 : 404;
			if (body != null)
			{
				resp.ContentLength64 = body.Length;
				resp.OutputStream.Write(body, 0, body.Length);
			}
			resp.Close();
			Console.WriteLine("{0} {1} {2}", context.Request.HttpMethod, url, resp.StatusCode);
		}

		/// <summary>
		/// Returns the Atom feed of an album folder, one photo entry per file in name order, each
		/// pointing at this server's own address, or null when there is no such folder.
		/// </summary>
		private byte[] feed(IPEndPoint self, string user, string album)
		{
			string folder = Path.Combine(albumsFolder, user, album);
			if (!Directory.Exists(folder))
				return null;
			string photos = "http://" + self + "/photos/" + Uri.EscapeDataString(user) + "/" + Uri.EscapeDataString(album) + "/";
			XElement feed = new XElement(Atom + "feed",
				from file in Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal)
				select new XElement(Atom + "entry",
					new XElement(Atom + "category",
						new XAttribute("scheme", "http://schemas.google.com/g/2005#kind"),
						new XAttribute("term", "http://schemas.google.com/photos/2007#photo")),
					new XElement(Atom + "content", new XAttribute("src", photos + Uri.EscapeDataString(file)))));
			return Encoding.UTF8.GetBytes(feed.ToString());
		}

		public static void Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.WriteLine("Usage: PicasaWebStub <albums folder> <port>");
				return;
			}
			new StubServer(args[0], int.Parse(args[1])).Start();
			Console.WriteLine("Serving the albums of {0} on port {1}", args[0], args[1]);
			// No console input is read, so it also runs in the background until it is stopped.
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
