// Stand-in for the Exchange 2000/2003 store as ExOLEDB serves it: the engine behind the ADODB,
// CDO and CDOEXM stand-ins (and the WebDAV/SMTP stand-in, stubs/ExchangeServer).
// The store is a folder on disk named by the environment variable EXCHANGE_STORE:
// file://./backofficestorage/<org>/<rest> is that folder's <org>/<rest>, segments matched without case.
// A folder is a directory, an item a file holding its content; the stored properties of an entry
// live beside it in ".<name>.props", one "name<TAB>type<TAB>value" line each.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ExchangeStubs
{
	/// <summary>
	/// Keeps the store as plain disk folders and files, reading an entry's properties file afresh
	/// on each call and rewriting it whole on each write, with DAV:href, DAV:displayname,
	/// DAV:isfolder and DAV:visiblecount worked out from the disk each time; only bool, int, long,
	/// double, DateTime and byte[] values keep their type, and any other value is stored and read
	/// back as a string.
	/// </summary>
	internal class Store
	{
		public const string Prefix = "file://./backofficestorage/";
		public const string MessageClass = "http://schemas.microsoft.com/exchange/outlookmessageclass";
		public const string DlMembers = "http://schemas.microsoft.com/mapi/dlmembers";

		// Shown by the store, never written through it.
		private static string[] _computed = new string[] { "DAV:href", "DAV:displayname", "DAV:isfolder", "DAV:visiblecount", DlMembers };

		private Store()
		{
		}

		public static COMException Fail(string message)
		{
			return new COMException(message, unchecked((int)0x80040E19));
		}

		public static string Root
		{
			get
			{
				string root = Environment.GetEnvironmentVariable("EXCHANGE_STORE");
				if (root == null || root == "" || !Directory.Exists(root))
				{
					throw Fail("No Exchange store: set EXCHANGE_STORE to its folder");
				}
				return root;
			}
		}

		/// <summary>
		/// Gets the path on disk of a store URL, whether or not anything is there yet.
		/// </summary>
		public static string Resolve(string url)
		{
			if (url == null || !url.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
			{
				throw Fail("Not a store URL: " + url);
			}
			string path = Root;
			foreach (string segment in url.Substring(Prefix.Length).Split('/'))
			{
				if (segment != "")
				{
					path = Child(path, segment);
				}
			}
			return path;
		}

		/// <summary>
		/// Gets the path of the organisation that a store URL names: COMException where the store lacks it.
		/// </summary>
		public static string Organisation(string url)
		{
			Resolve(url);
			string[] segments = url.Substring(Prefix.Length).Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			if (segments.Length == 0 || !Directory.Exists(Child(Root, segments[0])))
			{
				throw Fail("No such organisation in the store: " + url);
			}
			return Child(Root, segments[0]);
		}

		private static string Child(string folder, string name)
		{
			if (Directory.Exists(folder))
			{
				foreach (string entry in Directory.GetFileSystemEntries(folder))
				{
					if (string.Compare(Path.GetFileName(entry), name, true) == 0)
					{
						return entry;
					}
				}
			}
			return Path.Combine(folder, name);
		}

		public static bool Exists(string path)
		{
			return Directory.Exists(path) || File.Exists(path);
		}

		public static string[] Children(string folder)
		{
			ArrayList children = new ArrayList();
			foreach (string entry in Directory.GetFileSystemEntries(folder))
			{
				if (!Path.GetFileName(entry).StartsWith("."))
				{
					children.Add(entry);
				}
			}
			children.Sort(StringComparer.Ordinal);
			return (string[])children.ToArray(typeof(string));
		}

		public static void Delete(string path)
		{
			if (Directory.Exists(path))
			{
				Directory.Delete(path, true);
			}
			else if (File.Exists(path))
			{
				File.Delete(path);
			}
			else
			{
				throw Fail("Nothing to delete at " + path);
			}
			File.Delete(PropertiesFile(path));
		}

		/// <summary>
		/// Gets what the store shows of an entry: Exchange's own properties, then the stored ones.
		/// </summary>
		public static OrderedDictionary Properties(string url, string path)
		{
			OrderedDictionary stored = Read(path);
			bool isFolder = Directory.Exists(path);
			OrderedDictionary shown = new OrderedDictionary();
			shown["DAV:href"] = url.TrimEnd('/');
			shown["DAV:displayname"] = Path.GetFileName(path);
			shown["DAV:isfolder"] = isFolder;
			shown["DAV:ishidden"] = Stored(stored, "DAV:ishidden", false);
			shown["DAV:contentclass"] = Stored(stored, "DAV:contentclass", isFolder ? "urn:content-classes:folder" : "urn:content-classes:message");
			shown[MessageClass] = Stored(stored, MessageClass, "IPM.Note");
			int visible = 0;
			if (isFolder)
			{
				foreach (string child in Children(path))
				{
					if (!Convert.ToBoolean(Stored(Read(child), "DAV:ishidden", false)))
					{
						visible++;
					}
				}
			}
			shown["DAV:visiblecount"] = visible;
			foreach (DictionaryEntry property in stored)
			{
				if (!shown.Contains(property.Key) && (string)property.Key != DlMembers)
				{
					shown[property.Key] = property.Value;
				}
			}
			return shown;
		}

		private static object Stored(OrderedDictionary stored, string name, object standard)
		{
			return stored.Contains(name) ? stored[name] : standard;
		}

		public static bool IsComputed(string name)
		{
			return Array.IndexOf(_computed, name) >= 0;
		}

		#region Properties file

		private static string PropertiesFile(string path)
		{
			return Path.Combine(Path.GetDirectoryName(path), "." + Path.GetFileName(path) + ".props");
		}

		public static OrderedDictionary Read(string path)
		{
			OrderedDictionary properties = new OrderedDictionary();
			string file = PropertiesFile(path);
			if (File.Exists(file))
			{
				foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
				{
					string[] parts = line.Split(new char[] { '\t' }, 3);
					if (parts.Length == 3)
					{
						properties[parts[0]] = Decode(parts[1], parts[2]);
					}
				}
			}
			return properties;
		}

		public static void Write(string path, OrderedDictionary properties)
		{
			StringBuilder text = new StringBuilder();
			foreach (DictionaryEntry property in properties)
			{
				if (property.Value != null && property.Value != DBNull.Value)
				{
					text.Append(property.Key).Append('\t').Append(Encode(property.Value)).Append('\n');
				}
			}
			File.WriteAllText(PropertiesFile(path), text.ToString(), new UTF8Encoding(false));
		}

		private static string Encode(object value)
		{
			if (value is bool)
			{
				return "bool\t" + value.ToString();
			}
			if (value is int)
			{
				return "int\t" + ((int)value).ToString(CultureInfo.InvariantCulture);
			}
			if (value is long)
			{
				return "long\t" + ((long)value).ToString(CultureInfo.InvariantCulture);
			}
			if (value is double)
			{
				return "double\t" + ((double)value).ToString("R", CultureInfo.InvariantCulture);
			}
			if (value is DateTime)
			{
				return "datetime\t" + ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
			}
			if (value is byte[])
			{
				return "bytes\t" + Convert.ToBase64String((byte[])value);
			}
			return "string\t" + Convert.ToString(value, CultureInfo.InvariantCulture).Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
		}

		private static object Decode(string type, string text)
		{
			switch (type)
			{
				case "bool":
					return bool.Parse(text);
				case "int":
					return int.Parse(text, CultureInfo.InvariantCulture);
				case "long":
					return long.Parse(text, CultureInfo.InvariantCulture);
				case "double":
					return double.Parse(text, CultureInfo.InvariantCulture);
				case "datetime":
					return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
				case "bytes":
					return Convert.FromBase64String(text);
			}
			StringBuilder value = new StringBuilder();
			for (int i = 0; i < text.Length; i++)
			{
				if (text[i] == '\\' && i + 1 < text.Length)
				{
					i++;
					value.Append(text[i] == 'n' ? '\n' : text[i] == 'r' ? '\r' : text[i] == 't' ? '\t' : text[i]);
				}
				else
				{
					value.Append(text[i]);
				}
			}
			return value.ToString();
		}

		#endregion
	}
}
