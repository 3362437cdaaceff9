/*
 * Downloads every photo of a PicasaWeb album into a local folder from the command line. Main turns
 * the album URL into a GData API feed URL with canonizePicasaUrl, fetches and parses the Atom feed
 * through openFeed, pulls the photo source URLs out with processEntries, and hands each one to
 * downloadFile. The feed and every image go through the same download loop, which reports progress
 * to a DownloadUpdateDelegate callback that rewrites the current console line using carriage
 * returns. Existing files are not overwritten, because addSuffixToFile picks a free numbered name
 * first.
 */
using System;
using System.Xml;
using System.Net;
using System.IO;

using System.Text.RegularExpressions;

namespace PicasaWebDownloader
{
	public class Program
	{
		// URL format example: http://picasaweb.google.com/<user>/<album>#<photo id>
        private static readonly Regex PicasaWebURLPattern = new Regex(@"
				^(http://picasaweb\.google\.(?<tld>"+TopLevelDomainPattern+@")/((data/feed/base/user/(?<username>\w(\w|\.)+)/album(?<qual>id)/(?<album>\d+))
								|((?<username>\w(\w|\.)+)/(?<album>\w(\w|\.)+))))
					(\?.*(?<authkey>authkey\=(\w|-)+))?
							",
			RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.IgnorePatternWhitespace);

        private const string TopLevelDomainPattern = "AC|AD|AE|AERO|AF|AG|AI|AL|AM|AN|AO|AQ|AR|ARPA|AS|ASIA|AT|AU|AW|AX|AZ"
												   + "|BA|BB|BD|BE|BF|BG|BH|BI|BIZ|BJ|BM|BN|BO|BR|BS|BT|BV|BW|BY|BZ"
												   + "|CA|CAT|CC|CD|CF|CG|CH|CI|CK|CL|CM|CN|CO|COM|COOP|CR|CU|CV|CX|CY|CZ"
												   + "|DE|DJ|DK|DM|DO|DZ"
												   + "|EC|EDU|EE|EG|ER|ES|ET|EU"
												   + "|FI|FJ|FK|FM|FO|FR"
												   + "|GA|GB|GD|GE|GF|GG|GH|GI|GL|GM|GN|GOV|GP|GQ|GR|GS|GT|GU|GW|GY"
												   + "|HK|HM|HN|HR|HT|HU"
												   + "|ID|IE|IL|IM|IN|INFO|INT|IO|IQ|IR|IS|IT"
												   + "|JE|JM|JO|JOBS|JP"
												   + "|KE|KG|KH|KI|KM|KN|KP|KR|KW|KY|KZ"
												   + "|LA|LB|LC|LI|LK|LR|LS|LT|LU|LV|LY"
												   + "|MA|MC|MD|ME|MG|MH|MIL|MK|ML|MM|MN|MO|MOBI|MP|MQ|MR|MS|MT|MU|MUSEUM|MV|MW|MX|MY|MZ"
												   + "|NA|NAME|NC|NE|NET|NF|NG|NI|NL|NO|NP|NR|NU|NZ"
												   + "|OM|ORG"
												   + "|PA|PE|PF|PG|PH|PK|PL|PM|PN|PR|PRO|PS|PT|PW|PY"
												   + "|QA|RE|RO|RS|RU|RW"
												   + "|SA|SB|SC|SD|SE|SG|SH|SI|SJ|SK|SL|SM|SN|SO|SR|ST|SU|SV|SY|SZ"
												   + "|TC|TD|TEL|TF|TG|TH|TJ|TK|TL|TM|TN|TO|TP|TR|TRAVEL|TT|TV|TW|TZ"
												   + "|UA|UG|UK|US|UY|UZ"
												   + "|VA|VC|VE|VG|VI|VN|VU"
												   + "|WF|WS"
												   + "|YE|YT|YU"
												   + "|ZA|ZM|ZW";
												   
        // GData example: http://picasaweb.google.com/data/feed/base/user/<user>/albumid/<album id>?kind=photo&alt=rss&hl=en_US&access=public
        private const string GoogleAPIReplacementPattern = @"http://picasaweb.google.${tld}/data/feed/api/user/${username}/album${qual}/${album}?kind=photo&${authkey}";

		private static bool canonizePicasaUrl(string source, out Uri targetUri)
		{
		    Match match = PicasaWebURLPattern.Match(source);
            targetUri = (match.Success) ? new Uri(match.Result(GoogleAPIReplacementPattern).TrimEnd('&')) : null;
            return (match.Success);
		}
		
		private static bool openFeed(Uri feedUri, out XmlDocument feed)
		{
			// Assigned first so the out parameter has a value on every failure path.
			feed = null;
			Console.Write("Opening feed...");
			try
			{
				WebRequest req = WebRequest.Create(feedUri);
				using (WebResponse resp = req.GetResponse())
				{
					using(MemoryStream mem = new MemoryStream())
					{
						download(resp, mem, delegate(long offset, long len) {
							Console.Write("\rDownloading feed ({0}KB)", offset/1024);
						});
						// The trailing spaces blank out the longer progress text left on the same
						// line.
						Console.WriteLine("\rProcessing feed          ");
						// The download left the stream positioned at its end, so it must be
						// rewound before XmlDocument can read it.
						mem.Seek(0, SeekOrigin.Begin);
						try
						{
							feed = new XmlDocument();
							feed.Load(mem);
							return true; // Success!
						}
						catch(XmlException e)
						{
							Console.WriteLine("Invalid feed: {0}", e.Message);
							return false;
						}
					}
					
				}
			}
			catch(Exception e)
			{
				// Catches request and network failures. The leading \r returns to the start of the
				// line so the message overwrites the progress text.
				Console.WriteLine("\rCan't open feed: {0}", e.Message);
				return false;
			}
		}
		
		private static string[] processEntries(XmlDocument feed)
		{
			XmlNamespaceManager ns = new XmlNamespaceManager(feed.NameTable);
			ns.AddNamespace("atom", "http://www.w3.org/2005/Atom");
			// Atom elements live in a namespace, so the prefix is required for them to match at
			// all. Only entries whose category marks them as photos are kept, and the value
			// returned is the src attribute of their content element.
			XmlNodeList nodes = feed.SelectNodes("atom:feed/atom:entry[atom:category/@scheme=\"http://schemas.google.com/g/2005#kind\" and atom:category/@term=\"http://schemas.google.com/photos/2007#photo\"]/atom:content/@src", ns);
			string[] output = new string[nodes.Count];
			int index = 0;
			foreach(XmlNode node in nodes)
				output[index++] = node.Value;
			return output;
		}
				
		private static void download(WebResponse resp, Stream target, DownloadUpdateDelegate update)
		{
			// Reads in 16384-byte chunks, so progress is reported at most once per 16 KB.
			download(resp, target, 16384, update);
		}
		
		private static void download(WebResponse resp, Stream target, int updateInterval, DownloadUpdateDelegate update)
		{
			long offset = 0;
			byte[] buf = new byte[updateInterval];
			using(Stream ins = resp.GetResponseStream())
			{
				int cb;
				do
				{
					// The loop ends when Read returns 0. That last pass writes nothing but calls
					// update once more with the final total. ContentLength may be -1 when the
					// server does not send it.
					cb = ins.Read(buf, 0, buf.Length);
					target.Write(buf, 0, cb);
					update(offset += cb, resp.ContentLength);
				}
				while (cb > 0);
			}
		}

        private static void downloadFile(string prefix, string targetFolder, string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                Console.WriteLine("Invalid image URL: " + url);
            else
            {
                // Takes the last URL segment and unescapes it, so %20 becomes a space. Any
                // separator the unescaped text contains is cut away; for example "a%2Fb.jpg"
                // becomes "b.jpg". A free name is then chosen inside targetFolder.
                string path = addSuffixToFile(Path.Combine(targetFolder, leafName(Uri.UnescapeDataString(uri.Segments[uri.Segments.GetUpperBound(0)]))));
                string filename = Path.GetFileName(path);
                // Placeholders are KB received and total KB, each right-aligned in five columns,
                // followed by the file name.
                string msg = "\r" + prefix + "{0,5}/{1,5}kb\t{2}";
                string result = "\r" + prefix + "       Done  ";
                Console.Write(msg, '?', '?', filename);
                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    {
                        using (Stream file = File.Create(path))
                        {
                            download(resp, file, delegate(long offset, long len)
                            {
                                // The cast to object gives both branches of the conditional a
                                // common type with the char '?', which is shown when the length is
                                // unknown.
                                Console.Write(msg, offset / 1024, (len > 0) ? (object)(len / 1024) : '?', filename);
                            });
                            Console.WriteLine(result);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The failure is reported and Main moves on to the next URL.
                    Console.WriteLine("\tError: " + ex.Message);
                }
            }
        }

        private static string leafName(string name)
        {
            // The volume separator is included too, so a name such as "C:x.jpg" yields "x.jpg".
            int cut = name.LastIndexOfAny(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, Path.VolumeSeparatorChar });
            return (cut >= 0) ? name.Substring(cut + 1) : name;
        }

        /// <summary>
        /// Matches names ending in "(n)", optionally followed by an extension.
        /// </summary>
        private static readonly Regex NumberedFilePattern = new Regex(@"(?<prefix>.*)\((?<number>\d+)\)(?<ext>\.\w*)?$", RegexOptions.Compiled);

        /// <summary>
        /// Recurses until a name does not exist. If pic.jpg exists, it tries "pic (2).jpg"; if that
        /// exists too, the regex matches and 2+1 gives "pic (3).jpg".
        /// </summary>
        private static string addSuffixToFile(string filename)
		{
			if (!File.Exists(filename))
				return filename;
			
			Match parsed = NumberedFilePattern.Match(filename);
			if (parsed.Success)
			{
				int number = int.Parse(parsed.Groups["number"].Value)+1;
				return addSuffixToFile(parsed.Result("${prefix}("+number+")${ext}"));
			}
			else
				return addSuffixToFile(Path.Combine(
					Path.GetDirectoryName(filename),
					Path.GetFileNameWithoutExtension(filename)+" (2)"+Path.GetExtension(filename)));
		}

		private delegate void DownloadUpdateDelegate(long offset, long contentLength);
		
		public static void Main(string[] args)
		{
			System.Reflection.AssemblyName asm = System.Reflection.Assembly.GetExecutingAssembly().GetName();
			Console.WriteLine("PicasaWeb Downloader v"+asm.Version+" by Alex Sample, 2007-2008");
			Console.WriteLine();
			
			// Exactly one or two arguments: the URL and an optional target folder.
			if (args.Length < 1 || args.Length > 2)
			{
				Console.WriteLine("Usage:");
				Console.WriteLine("\t"+asm.Name+" <url> [target]");
				Console.WriteLine();
				Console.WriteLine("\turl\tURL for the album or its RSS feed");
				Console.WriteLine("\ttarget\tTarget folder for download (e.g. \"C:\\My Pictures\")");
				Console.WriteLine("\t\tIf no target is specified, the current folder is used.");
			}
			else
			{
				Uri feedUri;
				if (!canonizePicasaUrl(args[0], out feedUri))
				{
					Console.WriteLine("Unrecognized PicasaWeb URL "+args[0]);
					return;
				}
				string target = Directory.GetCurrentDirectory();
				if (args.Length > 1)
				{
					target = args[1];
					try
					{
						// Also succeeds when the folder already exists.
						Directory.CreateDirectory(target);
					}
					catch(Exception e)
					{
						Console.WriteLine("Can't create target folder "+target+": "+e.Message);
						return;
					}
				}
				XmlDocument feed;
				if (!openFeed(feedUri, out feed))
				{
					Console.WriteLine("Can't open feed "+feedUri.AbsoluteUri);
					return;
				}
				string[] urls = processEntries(feed);
				if (urls.Length > 0)
				{
					int index = 0;
					foreach(string url in urls)
						downloadFile(String.Format("#{0,3}/{1}\t",++index,urls.Length), target, url);
					
					Console.WriteLine();
					Console.WriteLine("All done.");
				}
				else
					Console.WriteLine("No images found in feed!");
			}
		}
	}
}
