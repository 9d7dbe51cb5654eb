// Stand-in for Active Directory: the directory behind the System.DirectoryServices stand-in is an
// LDIF file named by the environment variable ACTIVE_DIRECTORY (dn, objectClass and attributes,
// "attr:: base64" for binary values). CommitChanges writes it back.
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace System.DirectoryServices
{
	/// <summary>
	/// Holds one entry of the LDIF directory; Ldif.Load builds these anew from the whole file on
	/// each call, and an entry with no stored name attribute reports its RDN value, as Active
	/// Directory's name does.
	/// </summary>
	internal class LdapEntry
	{
		public string Dn;
		// name -> ArrayList of values (string, or byte[] for binary ones), names without case
		public OrderedDictionary Attributes = new OrderedDictionary(StringComparer.OrdinalIgnoreCase);

		public ArrayList Values(string name)
		{
			if (string.Compare(name, "name", true) == 0 && !Attributes.Contains(name))
			{
				return new ArrayList(new object[] { Ldif.RdnValue(Dn) });
			}
			return Attributes.Contains(name) ? (ArrayList)Attributes[name] : new ArrayList();
		}
	}

	internal class Ldif
	{
		private static object _lock = new object();

		private Ldif()
		{
		}

		public static COMException Fail(string message)
		{
			return new COMException(message, unchecked((int)0x80072030));
		}

		private static string FileName
		{
			get
			{
				string file = Environment.GetEnvironmentVariable("ACTIVE_DIRECTORY");
				if (file == null || !File.Exists(file))
				{
					throw Fail("No directory: set ACTIVE_DIRECTORY to its LDIF file");
				}
				return file;
			}
		}

		public static ArrayList Load()
		{
			ArrayList entries = new ArrayList();
			ArrayList lines = new ArrayList();
			lock (_lock)
			{
				foreach (string line in File.ReadAllLines(FileName, Encoding.UTF8))
				{
					if (line.StartsWith(" ") && lines.Count > 0)
					{
						lines[lines.Count - 1] += line.Substring(1);
					}
					else if (!line.StartsWith("#"))
					{
						lines.Add(line);
					}
				}
			}
			LdapEntry entry = null;
			foreach (string line in lines)
			{
				int colon = line.IndexOf(':');
				if (line.Trim() == "" || colon < 0)
				{
					entry = null;
					continue;
				}
				string name = line.Substring(0, colon);
				object value;
				if (line.Length > colon + 1 && line[colon + 1] == ':')
				{
					value = Convert.FromBase64String(line.Substring(colon + 2).Trim());
				}
				else
				{
					value = line.Substring(colon + 1).TrimStart(' ');
				}
				if (entry == null)
				{
					entry = new LdapEntry();
					entry.Dn = value is string ? (string)value : Encoding.UTF8.GetString((byte[])value);
					entries.Add(entry);
					continue;
				}
				if (!entry.Attributes.Contains(name))
				{
					entry.Attributes[name] = new ArrayList();
				}
				((ArrayList)entry.Attributes[name]).Add(value);
			}
			return entries;
		}

		public static void Save(ArrayList entries)
		{
			StringBuilder text = new StringBuilder();
			foreach (LdapEntry entry in entries)
			{
				text.Append("dn: ").Append(entry.Dn).Append('\n');
				foreach (DictionaryEntry attribute in entry.Attributes)
				{
					foreach (object value in (ArrayList)attribute.Value)
					{
						text.Append(attribute.Key);
						text.Append(value is byte[] ? ":: " + Convert.ToBase64String((byte[])value) : ": " + value);
						text.Append('\n');
					}
				}
				text.Append('\n');
			}
			lock (_lock)
			{
				File.WriteAllText(FileName, text.ToString(), new UTF8Encoding(false));
			}
		}

		public static string Normalize(string dn)
		{
			string[] parts = dn.Split(',');
			for (int i = 0; i < parts.Length; i++)
			{
				string[] pair = parts[i].Split('=');
				for (int j = 0; j < pair.Length; j++)
				{
					pair[j] = pair[j].Trim();
				}
				parts[i] = string.Join("=", pair);
			}
			return string.Join(",", parts).ToLowerInvariant();
		}

		public static LdapEntry Find(ArrayList entries, string dn)
		{
			string normalized = Normalize(dn);
			foreach (LdapEntry entry in entries)
			{
				if (Normalize(entry.Dn) == normalized)
				{
					return entry;
				}
			}
			return null;
		}

		public static string Rdn(string dn)
		{
			return dn.Split(',')[0].Trim();
		}

		public static string RdnValue(string dn)
		{
			string rdn = Rdn(dn);
			return rdn.Substring(rdn.IndexOf('=') + 1).Trim();
		}

		public static string Parent(string dn)
		{
			int comma = dn.IndexOf(',');
			return comma < 0 ? "" : dn.Substring(comma + 1).Trim();
		}

		/// <summary>
		/// Tells whether an entry lies in the subtree of a DN, the DN's own entry included.
		/// </summary>
		public static bool InSubtree(LdapEntry entry, string dn)
		{
			string normalized = Normalize(entry.Dn);
			string root = Normalize(dn);
			return normalized == root || normalized.EndsWith("," + root);
		}
	}
}
