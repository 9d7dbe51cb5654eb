// Stand-in for the Exchange 2000/2003 server's own endpoints on this machine, over the store folder
// of EXCHANGE_STORE (stubs/Exchange/Store.cs):
// - WebDAV on http://localhost:80/: /exchange/ is the store's <org>/MBX/, /public/ its <org>/public folders/.
//   SEARCH answers the members of a distribution list (the item's "http://schemas.microsoft.com/mapi/dlmembers"),
//   PROPPATCH stores them.
// - SMTP on port 25 of every local address (the library sends to Environment.MachineName, which Mono
//   resolves to the machine's own address rather than 127.0.0.1): delivers a message into the Inbox of the recipient's mailbox (the alias is the
//   address's local part, the organisation its domain), making the mailbox's folder as a first delivery does.
// Run it under Mono, as root for the two ports: mono ExchangeServer.exe
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace ExchangeStubs
{
	internal class ExchangeServer
	{
		private static int Main(string[] args)
		{
			string root = Store.Root;
			TcpListener smtp = new TcpListener(IPAddress.Any, 25);
			smtp.Start();
			HttpListener http = new HttpListener();
			http.Prefixes.Add("http://localhost:80/");
			http.Start();
			Thread smtpThread = new Thread(new ParameterizedThreadStart(Smtp));
			smtpThread.IsBackground = true;
			smtpThread.Start(smtp);
			Console.WriteLine("Exchange stand-in on " + root + ": WebDAV on http://localhost:80/, SMTP on port 25");
			while (true)
			{
				HttpListenerContext context = http.GetContext();
				try
				{
					Dav(context);
				}
				catch (Exception e)
				{
					Console.Error.WriteLine(e);
					context.Response.StatusCode = 500;
				}
				context.Response.Close();
			}
		}

		#region WebDAV

		private static void Dav(HttpListenerContext context)
		{
			XmlDocument request = new XmlDocument();
			request.Load(context.Request.InputStream);
			string answer = "";
			// Only a query naming one item by DAV:displayname is answered here, and only when that
			// item is a distribution list; its stored members come back under the query's alias.
			// Every other SEARCH gets an empty multistatus, unlike Exchange, which runs the query.
			if (context.Request.HttpMethod == "SEARCH")
			{
				string sql = request.DocumentElement.InnerText;
				string from = Regex.Match(sql, "FROM\\s+\"http://[^/\"]*([^\"]*)\"", RegexOptions.IgnoreCase).Groups[1].Value;
				string name = Regex.Match(sql, "\"DAV:displayname\"\\s*=\\s*'((?:[^']|'')*)'").Groups[1].Value.Replace("''", "'");
				string alias = Regex.Match(sql, "\\sas\\s+(\\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
				string url = StoreUrl(from.TrimEnd('/') + "/" + name);
				if (url != null && (string)Store.Properties(url, Store.Resolve(url))["DAV:contentclass"] == "urn:content-classes:group")
				{
					object members = Store.Read(Store.Resolve(url))[Store.DlMembers];
					answer = Response(from + "/" + name, "<" + alias + ">" + members + "</" + alias + ">");
				}
			}
			else if (context.Request.HttpMethod == "PROPPATCH")
			{
				string url = StoreUrl(Uri.UnescapeDataString(context.Request.Url.AbsolutePath));
				// Only dlmembers is stored. Any other property in the PROPPATCH is dropped, unlike
				// Exchange, which sets each one.
				XmlNodeList members = request.GetElementsByTagName("dlmembers", "http://schemas.microsoft.com/mapi/");
				if (url == null || members.Count == 0)
				{
					context.Response.StatusCode = 404;
					return;
				}
				string path = Store.Resolve(url);
				OrderedDictionary stored = Store.Read(path);
				stored[Store.DlMembers] = members[0].InnerXml;
				Store.Write(path, stored);
				answer = Response(context.Request.Url.AbsolutePath, "<d:dlmembers xmlns:d=\"http://schemas.microsoft.com/mapi/\"/>");
			}
			else
			{
				context.Response.StatusCode = 501;
				return;
			}
			byte[] body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><a:multistatus xmlns:a=\"DAV:\">" + answer + "</a:multistatus>");
			context.Response.StatusCode = 207;
			context.Response.ContentType = "text/xml";
			context.Response.ContentLength64 = body.Length;
			context.Response.OutputStream.Write(body, 0, body.Length);
		}

		private static string Response(string href, string prop)
		{
			return "<a:response><a:href>" + SecurityElement.Escape(href) + "</a:href><a:propstat><a:status>HTTP/1.1 200 OK</a:status><a:prop>" + prop + "</a:prop></a:propstat></a:response>";
		}

		/// <summary>
		/// Gets the store URL of a WebDAV path, in the first organisation that has something there.
		/// </summary>
		private static string StoreUrl(string path)
		{
			string[] parts = path.TrimStart('/').Split(new char[] { '/' }, 2);
			string tree = string.Compare(parts[0], "exchange", true) == 0 ? "/MBX/" : "/public folders/";
			foreach (string organisation in Directory.GetDirectories(Store.Root))
			{
				string url = Store.Prefix + Path.GetFileName(organisation) + tree + (parts.Length > 1 ? parts[1] : "");
				if (Store.Exists(Store.Resolve(url)))
				{
					return url;
				}
			}
			return null;
		}

		#endregion

		#region SMTP

		private static void Smtp(object listener)
		{
			while (true)
			{
				TcpClient client = ((TcpListener)listener).AcceptTcpClient();
				try
				{
					Converse(client.GetStream());
				}
				catch (Exception e)
				{
					Console.Error.WriteLine(e);
				}
				client.Close();
			}
		}

		private static void Converse(NetworkStream stream)
		{
			StreamReader reader = new StreamReader(stream, Encoding.UTF8);
			StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false));
			writer.NewLine = "\r\n";
			writer.AutoFlush = true;
			writer.WriteLine("220 localhost ESMTP stand-in");
			ArrayList mailboxes = new ArrayList();
			string line;
			while ((line = reader.ReadLine()) != null)
			{
				string[] words = line.Split(' ');
				switch (words[0].ToUpperInvariant())
				{
					case "EHLO":
						writer.WriteLine("250-localhost");
						writer.WriteLine("250 AUTH LOGIN");
						break;
					// Any credentials pass here: the client's lines are read and thrown away
					// before 235, unlike Exchange, which checks them.
					case "AUTH":
						if (words.Length < 3)
						{
							writer.WriteLine("334 VXNlcm5hbWU6");
							reader.ReadLine();
						}
						writer.WriteLine("334 UGFzc3dvcmQ6");
						reader.ReadLine();
						writer.WriteLine("235 Authentication successful");
						break;
					case "RCPT":
						string address = Regex.Match(line, "<([^>]*)>").Groups[1].Value;
						string mailbox = Store.Prefix + address.Substring(address.IndexOf('@') + 1) + "/MBX/" + address.Substring(0, Math.Max(0, address.IndexOf('@')));
						try
						{
							Store.Organisation(mailbox);
							mailboxes.Add(mailbox);
							writer.WriteLine("250 OK");
						}
						catch (Exception)
						{
							writer.WriteLine("550 No such domain: " + address);
						}
						break;
					// DATA is accepted here even when no recipient was taken, and the message then
					// goes nowhere; a conforming SMTP server refuses DATA without recipients.
					case "DATA":
						writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
						StringBuilder message = new StringBuilder();
						while ((line = reader.ReadLine()) != null && line != ".")
						{
							message.Append(line.StartsWith(".") ? line.Substring(1) : line).Append("\r\n");
						}
						foreach (string recipient in mailboxes)
						{
							Deliver(recipient, message.ToString());
						}
						mailboxes.Clear();
						writer.WriteLine("250 Queued mail for delivery");
						break;
					case "QUIT":
						writer.WriteLine("221 Bye");
						return;
					// Every other command, MAIL FROM included, gets 250 OK without any check.
					default:
						writer.WriteLine("250 OK");
						break;
				}
			}
		}

		private static void Deliver(string mailbox, string message)
		{
			string inbox = Store.Resolve(mailbox + "/Inbox");
			Directory.CreateDirectory(inbox);
			string subject = Regex.Match(message, "^Subject: *(.*?)\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Groups[1].Value;
			subject = Regex.Replace(subject, "[^\\w .-]", "_");
			if (subject == "")
			{
				subject = "No Subject";
			}
			string name = subject + ".EML";
			for (int i = 1; Store.Exists(Path.Combine(inbox, name)); i++)
			{
				name = subject + "-" + i + ".EML";
			}
			File.WriteAllText(Path.Combine(inbox, name), message);
		}

		#endregion
	}
}
