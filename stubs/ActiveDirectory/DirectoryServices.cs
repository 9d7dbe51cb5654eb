// Stand-in for Active Directory through System.DirectoryServices: the members ExchangeBackup calls,
// over the LDIF file of Ldif.cs. Paths: LDAP://<dn>, LDAP://<dns domain> (its DC=... root) and
// LDAP://<server>/<dn>. Credentials are not checked.
using System.Collections;
using System.Text.RegularExpressions;

namespace System.DirectoryServices
{
	/// <summary>
	/// The directory is read afresh from the LDIF file on every access and rewritten whole on each
	/// commit, where System.DirectoryServices binds to a live directory server; the server part of
	/// a path and the authentication type are ignored here.
	/// </summary>
	public enum AuthenticationTypes
	{
		None = 0,
		Secure = 1
	}

	public class DirectoryEntry : IDisposable
	{
		private string _path;
		private string _prefix;
		private string _dn;
		private string _username;
		private string _password;
		private LdapEntry _new;
		private Hashtable _changes = new Hashtable(StringComparer.OrdinalIgnoreCase);

		public DirectoryEntry(string path, string username, string password) : this(path, username, password, AuthenticationTypes.Secure)
		{
		}

		public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
		{
			_path = path;
			_username = username;
			_password = password;
			string rest = path.Substring(path.IndexOf("//") + 2);
			_prefix = path.Substring(0, path.IndexOf("//") + 2);
			if (rest.IndexOf('/') >= 0)
			{
				_prefix += rest.Substring(0, rest.IndexOf('/') + 1);
				rest = rest.Substring(rest.IndexOf('/') + 1);
			}
			_dn = rest.IndexOf('=') < 0 ? "DC=" + string.Join(",DC=", rest.Split('.')) : rest;
		}

		internal LdapEntry Entry
		{
			get
			{
				if (_new != null)
				{
					return _new;
				}
				LdapEntry entry = Ldif.Find(Ldif.Load(), _dn);
				if (entry == null)
				{
					throw Ldif.Fail("There is no such object on the server: " + _path);
				}
				return entry;
			}
		}

		internal DirectoryEntry Child(string rdn)
		{
			return new DirectoryEntry(_prefix + rdn + "," + _dn, _username, _password);
		}

		internal string Dn
		{
			get{return _dn;}
		}

		public string Path
		{
			get{return _path;}
		}

		public string Name
		{
			get{return Ldif.Rdn(Entry.Dn);}
		}

		public string SchemaClassName
		{
			get
			{
				ArrayList classes = Entry.Values("objectClass");
				return classes.Count == 0 ? "" : classes[classes.Count - 1].ToString();
			}
		}

		public PropertyCollection Properties
		{
			get{return new PropertyCollection(this, _changes);}
		}

		public DirectoryEntries Children
		{
			get{return new DirectoryEntries(this);}
		}

		/// <summary>
		/// The ADSI object of the entry; for a user, CDOEXM's IMailboxStore.
		/// </summary>
		public object NativeObject
		{
			get
			{
				LdapEntry entry = Entry;
				// Any entry gives a MailboxStore here, whatever its class; the real property gives
				// the ADSI COM object of the entry's own class.
				return new MailboxStore(this);
			}
		}

		public void CommitChanges()
		{
			ArrayList entries = Ldif.Load();
			LdapEntry entry = Ldif.Find(entries, _dn);
			if (_new != null)
			{
				if (entry != null)
				{
					throw Ldif.Fail("The object already exists: " + _path);
				}
				entry = _new;
				entries.Add(entry);
			}
			else if (entry == null)
			{
				throw Ldif.Fail("There is no such object on the server: " + _path);
			}
			foreach (DictionaryEntry change in _changes)
			{
				ArrayList values = new ArrayList();
				if (change.Value is object[])
				{
					values.AddRange((object[])change.Value);
				}
				else if (change.Value != null)
				{
					values.Add(change.Value);
				}
				for (int i = 0; i < values.Count; i++)
				{
					values[i] = values[i] is byte[] ? values[i] : Convert.ToString(values[i], Globalization.CultureInfo.InvariantCulture);
				}
				entry.Attributes.Remove(change.Key);
				if (values.Count > 0)
				{
					entry.Attributes[change.Key] = values;
				}
			}
			Ldif.Save(entries);
			_changes.Clear();
			_new = null;
		}

		/// <summary>
		/// Close and Dispose do nothing here; the real ones release the bound ADSI object.
		/// </summary>
		public void Close()
		{
		}

		public void Dispose()
		{
		}

		public static bool Exists(string path)
		{
			DirectoryEntry entry = new DirectoryEntry(path, null, null);
			return Ldif.Find(Ldif.Load(), entry._dn) != null;
		}

		internal void MakeNew(string schemaClassName)
		{
			_new = new LdapEntry();
			_new.Dn = _dn;
			_new.Attributes["objectClass"] = new ArrayList(new object[] { "top", schemaClassName });
		}
	}

	public class PropertyCollection
	{
		private DirectoryEntry _entry;
		private Hashtable _changes;

		internal PropertyCollection(DirectoryEntry entry, Hashtable changes)
		{
			_entry = entry;
			_changes = changes;
		}

		public PropertyValueCollection this[string propertyName]
		{
			get{return new PropertyValueCollection(_entry, _changes, propertyName);}
		}

		public ICollection PropertyNames
		{
			get{return new ArrayList(_entry.Entry.Attributes.Keys);}
		}
	}

	public class PropertyValueCollection
	{
		private DirectoryEntry _entry;
		private Hashtable _changes;
		private string _name;

		internal PropertyValueCollection(DirectoryEntry entry, Hashtable changes, string name)
		{
			_entry = entry;
			_changes = changes;
			_name = name;
		}

		/// <summary>
		/// One value, an object[] for several, null for none; a value set waits for CommitChanges.
		/// </summary>
		public object Value
		{
			get
			{
				if (_changes.Contains(_name))
				{
					return _changes[_name];
				}
				ArrayList values = _entry.Entry.Values(_name);
				if (values.Count == 0)
				{
					return null;
				}
				return values.Count == 1 ? values[0] : values.ToArray();
			}
			set{_changes[_name] = value;}
		}
	}

	public class DirectoryEntries : IEnumerable
	{
		private DirectoryEntry _parent;

		internal DirectoryEntries(DirectoryEntry parent)
		{
			_parent = parent;
		}

		public IEnumerator GetEnumerator()
		{
			ArrayList children = new ArrayList();
			string parent = Ldif.Normalize(_parent.Entry.Dn);
			foreach (LdapEntry entry in Ldif.Load())
			{
				if (Ldif.Normalize(Ldif.Parent(entry.Dn)) == parent)
				{
					children.Add(_parent.Child(Ldif.Rdn(entry.Dn)));
				}
			}
			return children.GetEnumerator();
		}

		public DirectoryEntry Add(string name, string schemaClassName)
		{
			LdapEntry parent = _parent.Entry;
			DirectoryEntry child = _parent.Child(name);
			child.MakeNew(schemaClassName);
			return child;
		}

		public DirectoryEntry Find(string name)
		{
			DirectoryEntry child = _parent.Child(name);
			LdapEntry entry = child.Entry;
			return child;
		}
	}

	public class DirectorySearcher : IDisposable
	{
		private DirectoryEntry _searchRoot;
		private string _filter = "(objectClass=*)";

		public DirectorySearcher()
		{
		}

		public DirectorySearcher(DirectoryEntry searchRoot, string filter)
		{
			_searchRoot = searchRoot;
			_filter = filter;
		}

		public DirectoryEntry SearchRoot
		{
			get{return _searchRoot;}
			set{_searchRoot = value;}
		}

		public string Filter
		{
			get{return _filter;}
			set{_filter = value;}
		}

		public void Dispose()
		{
		}

		public SearchResult FindOne()
		{
			SearchResultCollection results = FindAll();
			return results.Count == 0 ? null : results[0];
		}

		/// <summary>
		/// Searches the whole subtree under the root with an RFC 2254 filter: &amp;, |, !, =value and =*.
		/// </summary>
		public SearchResultCollection FindAll()
		{
			// A searcher with no SearchRoot fails here with a NullReferenceException; the real one
			// then searches the domain the process runs in.
			LdapEntry root = _searchRoot.Entry;
			SearchResultCollection results = new SearchResultCollection();
			foreach (LdapEntry entry in Ldif.Load())
			{
				int position = 0;
				if (Ldif.InSubtree(entry, root.Dn) && Matches(entry, _filter, ref position))
				{
					results.Add(new SearchResult(entry, _searchRoot));
				}
			}
			return results;
		}

		private static bool Matches(LdapEntry entry, string filter, ref int position)
		{
			position++;
			char operation = filter[position];
			bool result;
			if (operation == '&' || operation == '|')
			{
				position++;
				result = operation == '&';
				while (filter[position] == '(')
				{
					bool matched = Matches(entry, filter, ref position);
					result = operation == '&' ? result && matched : result || matched;
				}
			}
			else if (operation == '!')
			{
				position++;
				result = !Matches(entry, filter, ref position);
			}
			else
			{
				int end = filter.IndexOf(')', position);
				string item = filter.Substring(position, end - position);
				position = end;
				ArrayList values = entry.Values(item.Substring(0, item.IndexOf('=')));
				string value = item.Substring(item.IndexOf('=') + 1);
				// A value holding * among other characters, such as cn=ab*, is compared as plain
				// text here, where LDAP matches it as a substring.
				result = value == "*" && values.Count > 0;
				value = Regex.Replace(value, "\\\\([0-9a-fA-F]{2})", new MatchEvaluator(Unescape));
				foreach (object candidate in values)
				{
					result = result || string.Compare(candidate as string, value, true) == 0;
				}
			}
			position++;
			return result;
		}

		private static string Unescape(Match escape)
		{
			return ((char)Convert.ToInt32(escape.Groups[1].Value, 16)).ToString();
		}
	}

	public class SearchResultCollection : ReadOnlyCollectionBase, IDisposable
	{
		public void Dispose()
		{
		}

		internal void Add(SearchResult result)
		{
			InnerList.Add(result);
		}

		public SearchResult this[int index]
		{
			get{return (SearchResult)InnerList[index];}
		}
	}

	public class SearchResult
	{
		private ResultPropertyCollection _properties = new ResultPropertyCollection();
		private string _path;
		private DirectoryEntry _root;

		internal SearchResult(LdapEntry entry, DirectoryEntry root)
		{
			_root = root;
			_path = "LDAP://" + entry.Dn;
			foreach (DictionaryEntry attribute in entry.Attributes)
			{
				_properties.Add((string)attribute.Key, (ArrayList)attribute.Value);
			}
			_properties.Add("name", entry.Values("name"));
			_properties.Add("adspath", new ArrayList(new object[] { _path }));
		}

		public ResultPropertyCollection Properties
		{
			get{return _properties;}
		}

		/// <summary>
		/// The entry returned carries no credentials here; the real method gives it those of the
		/// search root.
		/// </summary>
		public DirectoryEntry GetDirectoryEntry()
		{
			return new DirectoryEntry(_path, null, null);
		}
	}

	/// <summary>
	/// The attributes of a search result, keys in lower case, each a ResultPropertyValueCollection.
	/// </summary>
	public class ResultPropertyCollection : DictionaryBase
	{
		internal void Add(string name, ArrayList values)
		{
			Dictionary[name.ToLowerInvariant()] = new ResultPropertyValueCollection(values);
		}

		public ResultPropertyValueCollection this[string name]
		{
			// A property the result lacks gives null here; the real indexer gives an empty
			// collection.
			get{return (ResultPropertyValueCollection)Dictionary[name.ToLowerInvariant()];}
		}

		public bool Contains(string propertyName)
		{
			return Dictionary.Contains(propertyName.ToLowerInvariant());
		}
	}

	public class ResultPropertyValueCollection : ReadOnlyCollectionBase
	{
		internal ResultPropertyValueCollection(ArrayList values)
		{
			InnerList.AddRange(values);
		}

		public object this[int index]
		{
			get{return InnerList[index];}
		}
	}

	/// <summary>
	/// CDOEXM's mailbox interface on a user: CreateMailbox mailbox-enables the user as Exchange does.
	/// </summary>
	internal class MailboxStore : CDOEXM.IMailboxStore
	{
		private DirectoryEntry _user;

		public MailboxStore(DirectoryEntry user)
		{
			_user = user;
		}

		/// <summary>
		/// Only homeMDB and, when absent, mailNickname are set; CDOEXM's CreateMailbox sets further
		/// Exchange attributes of the user as well.
		/// </summary>
		public void CreateMailbox(string HomeMDBURL)
		{
			_user.Properties["homeMDB"].Value = HomeMDBURL;
			if (_user.Properties["mailNickname"].Value == null)
			{
				_user.Properties["mailNickname"].Value = Ldif.RdnValue(_user.Dn);
			}
		}
	}
}
