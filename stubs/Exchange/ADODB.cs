// Stand-in for ADO (ADODB) with the ExOLEDB provider of Exchange 2000/2003: plain classes with the
// members ExchangeBackup calls, over the store on disk (Store.cs). Enum values are ADO's.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ExchangeStubs;

namespace ADODB
{
	#region Enums

	/// <summary>
	/// All state lives in the disk store; cursor and lock types, connection modes, credentials and
	/// the connection passed in are ignored here, where ADO over ExOLEDB applies them.
	/// </summary>
	public enum ObjectStateEnum
	{
		adStateClosed = 0,
		adStateOpen = 1
	}

	public enum CursorTypeEnum
	{
		adOpenUnspecified = -1,
		adOpenForwardOnly = 0,
		adOpenKeyset = 1,
		adOpenDynamic = 2,
		adOpenStatic = 3
	}

	public enum LockTypeEnum
	{
		adLockUnspecified = -1,
		adLockReadOnly = 1,
		adLockPessimistic = 2,
		adLockOptimistic = 3,
		adLockBatchOptimistic = 4
	}

	public enum ConnectModeEnum
	{
		adModeUnknown = 0,
		adModeRead = 1,
		adModeWrite = 2,
		adModeReadWrite = 3
	}

	public enum RecordCreateOptionsEnum
	{
		adFailIfNotExists = -1,
		adCreateNonCollection = 0,
		adCreateCollection = 0x2000,
		adOpenIfExists = 0x2000000,
		adCreateOverwrite = 0x4000000
	}

	public enum RecordOpenOptionsEnum
	{
		adOpenRecordUnspecified = -1,
		adOpenSource = 0x800000
	}

	public enum DataTypeEnum
	{
		adVariant = 12,
		adVarChar = 200,
		adVarBinary = 204
	}

	public enum StreamTypeEnum
	{
		adTypeBinary = 1,
		adTypeText = 2
	}

	public enum StreamWriteEnum
	{
		adWriteChar = 0,
		adWriteLine = 1
	}

	#endregion

	public class Connection
	{
		private string _provider;
		private int _state = (int)ObjectStateEnum.adStateClosed;

		public string Provider
		{
			get{return _provider;}
			set{_provider = value;}
		}

		public int State
		{
			get{return _state;}
		}

		/// <summary>
		/// Connects to the organisation of the store that the URL names.
		/// </summary>
		public void Open(string ConnectionString, string UserID, string Password, int Options)
		{
			Store.Organisation(ConnectionString);
			_state = (int)ObjectStateEnum.adStateOpen;
		}

		public void Close()
		{
			_state = (int)ObjectStateEnum.adStateClosed;
		}
	}

	public class ConnectionClass : Connection
	{
	}

	public class Field
	{
		private string _name;
		private object _value;

		public Field(string name, object value)
		{
			_name = name;
			_value = value;
		}

		public string Name
		{
			get{return _name;}
		}

		public object Value
		{
			get{return _value;}
			set{_value = value;}
		}
	}

	public class Fields : IEnumerable
	{
		private ArrayList _items = new ArrayList();
		private string _path;

		/// <summary>
		/// The fields of a store entry: Update stores them there. A null path is an entry not saved yet.
		/// </summary>
		internal Fields(string path)
		{
			_path = path;
		}

		internal Fields(string url, string path) : this(path)
		{
			foreach (DictionaryEntry property in Store.Properties(url, path))
			{
				_items.Add(new Field((string)property.Key, property.Value));
			}
		}

		public Field this[int index]
		{
			get{return (Field)_items[index];}
		}

		/// <summary>
		/// Gets a field by name, adding it where there is none: a value set on it is stored by Update.
		/// </summary>
		public Field this[string name]
		{
			get
			{
				Field field = Find(name);
				if (field == null)
				{
					field = new Field(name, DBNull.Value);
					_items.Add(field);
				}
				return field;
			}
		}

		private Field Find(string name)
		{
			foreach (Field field in _items)
			{
				if (string.Compare(field.Name, name, true) == 0)
				{
					return field;
				}
			}
			return null;
		}

		public void Append(string Name, DataTypeEnum Type, int DefinedSize, int Attrib, object FieldValue)
		{
			if (Find(Name) != null)
			{
				throw Store.Fail("Field " + Name + " is already in the collection");
			}
			_items.Add(new Field(Name, FieldValue));
		}

		public void Update()
		{
			if (_path != null)
			{
				Save(_path, Store.Read(_path));
			}
		}

		/// <summary>
		/// Stores the fields that can be written at a path, over the properties given.
		/// </summary>
		internal void Save(string path, OrderedDictionary properties)
		{
			foreach (Field field in _items)
			{
				if (!Store.IsComputed(field.Name))
				{
					properties[field.Name] = field.Value;
				}
			}
			Store.Write(path, properties);
			_path = path;
		}

		public IEnumerator GetEnumerator()
		{
			return _items.GetEnumerator();
		}
	}

	public class Recordset
	{
		private ArrayList _rows = new ArrayList();
		private int _position;
		private int _state = (int)ObjectStateEnum.adStateClosed;

		/// <summary>
		/// Runs ExOLEDB SQL over a folder's own children:
		/// SELECT "p", ... FROM "url" [WHERE "p" = value AND "p" &lt; number ...] [GROUP BY "p"]
		/// </summary>
		public void Open(object Source, object ActiveConnection, CursorTypeEnum CursorType, LockTypeEnum LockType, int Options)
		{
			string sql = Source.ToString();
			Match query = Regex.Match(sql, "^\\s*SELECT\\s+(?<select>.+?)\\s+FROM\\s+\"(?<from>[^\"]*)\"(?:\\s+WHERE\\s+(?<where>.+?))?(?:\\s+GROUP\\s+BY\\s+\"(?<group>[^\"]+)\")?\\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			if (!query.Success)
			{
				throw Store.Fail("Syntax error in query: " + sql);
			}
			string url = query.Groups["from"].Value;
			string folder = Store.Resolve(url);
			if (!Directory.Exists(folder))
			{
				throw Store.Fail("No such folder: " + url);
			}
			MatchCollection columns = Regex.Matches(query.Groups["select"].Value, "\"([^\"]+)\"");
			MatchCollection conditions = Regex.Matches(query.Groups["where"].Value, "\"(?<name>[^\"]+)\"\\s*(?<op>=|<)\\s*(?<value>'(?:[^']|'')*'|[^\\s]+)");
			string group = query.Groups["group"].Value;

			_rows.Clear();
			Hashtable groups = new Hashtable();
			foreach (string child in Store.Children(folder))
			{
				OrderedDictionary properties = Store.Properties(url.TrimEnd('/') + "/" + Path.GetFileName(child), child);
				if (!Matches(properties, conditions))
				{
					continue;
				}
				string key = Convert.ToString(properties[group]);
				if (group != "")
				{
					if (groups.Contains(key))
					{
						Fields first = (Fields)groups[key];
						first["DAV:visiblecount"].Value = (int)first["DAV:visiblecount"].Value + 1;
						continue;
					}
					properties["DAV:visiblecount"] = 1;
				}
				Fields row = new Fields(null);
				foreach (Match column in columns)
				{
					string name = column.Groups[1].Value;
					row.Append(name, DataTypeEnum.adVariant, 0, 0, properties.Contains(name) ? properties[name] : DBNull.Value);
				}
				groups[key] = row;
				_rows.Add(row);
			}
			_position = 0;
			_state = (int)ObjectStateEnum.adStateOpen;
		}

		private static bool Matches(OrderedDictionary properties, MatchCollection conditions)
		{
			foreach (Match condition in conditions)
			{
				object value = properties[condition.Groups["name"].Value];
				string literal = condition.Groups["value"].Value;
				bool result;
				if (value == null)
				{
					result = false;
				}
				else if (literal.StartsWith("'"))
				{
					result = string.Compare(Convert.ToString(value), literal.Substring(1, literal.Length - 2).Replace("''", "'"), true) == 0;
				}
				else if (string.Compare(literal, "true", true) == 0 || string.Compare(literal, "false", true) == 0)
				{
					result = value is bool && (bool)value == bool.Parse(literal);
				}
				else
				{
					double number = double.Parse(literal, System.Globalization.CultureInfo.InvariantCulture);
					double actual = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
					result = condition.Groups["op"].Value == "<" ? actual < number : actual == number;
				}
				if (!result)
				{
					return false;
				}
			}
			return true;
		}

		public bool EOF
		{
			get{return _position >= _rows.Count;}
		}

		public void MoveFirst()
		{
			_position = 0;
		}

		public void MoveNext()
		{
			_position++;
		}

		public Fields Fields
		{
			get
			{
				if (EOF)
				{
					throw Store.Fail("Either BOF or EOF is True, or the current record has been deleted");
				}
				return (Fields)_rows[_position];
			}
		}

		public void Close()
		{
			_state = (int)ObjectStateEnum.adStateClosed;
		}

		public int State
		{
			get{return _state;}
		}
	}

	public class RecordsetClass : Recordset
	{
	}

	public class Record
	{
		private Fields _fields;
		private int _state = (int)ObjectStateEnum.adStateClosed;

		/// <summary>
		/// Opens a store entry; with adCreateCollection, makes the folder where there is none.
		/// </summary>
		public void Open(object Source, object ActiveConnection, ConnectModeEnum Mode, RecordCreateOptionsEnum CreateOptions, RecordOpenOptionsEnum Options, string UserName, string Password)
		{
			string url = Source.ToString();
			string path = Store.Resolve(url);
			if (!Store.Exists(path))
			{
				// Only adCreateCollection makes anything here: adCreateNonCollection fails on a
				// missing item instead of creating one, and adCreateOverwrite opens an existing
				// entry as it is rather than replacing it.
				if (CreateOptions == RecordCreateOptionsEnum.adFailIfNotExists || (CreateOptions & RecordCreateOptionsEnum.adCreateCollection) == 0)
				{
					throw Store.Fail("Nothing at " + url);
				}
				if (!Directory.Exists(Path.GetDirectoryName(path)))
				{
					throw Store.Fail("No parent folder for " + url);
				}
				Directory.CreateDirectory(path);
			}
			_fields = new Fields(url, path);
			_state = (int)ObjectStateEnum.adStateOpen;
		}

		public Fields Fields
		{
			get{return _fields;}
		}

		/// <summary>
		/// Source must be a store URL here; ADO's DeleteRecord with an empty Source deletes the
		/// open record itself, and Async is ignored.
		/// </summary>
		public void DeleteRecord(string Source, bool Async)
		{
			Store.Delete(Store.Resolve(Source));
		}

		public void Close()
		{
			_state = (int)ObjectStateEnum.adStateClosed;
		}

		public int State
		{
			get{return _state;}
		}
	}

	public class RecordClass : Record
	{
	}

	public class Stream
	{
		private MemoryStream _data = new MemoryStream();

		internal Stream(byte[] content)
		{
			_data.Write(content, 0, content.Length);
			_data.Position = 0;
		}

		internal byte[] Content
		{
			get{return _data.ToArray();}
		}

		public StreamTypeEnum Type
		{
			get{return StreamTypeEnum.adTypeBinary;}
		}

		public int Size
		{
			get{return (int)_data.Length;}
		}

		/// <summary>
		/// NumBytes of -1, ADO's adReadAll, yields an empty array here rather than the rest of the
		/// stream.
		/// </summary>
		public object Read(int NumBytes)
		{
			byte[] buffer = new byte[Math.Max(0, Math.Min(NumBytes, (int)(_data.Length - _data.Position)))];
			_data.Read(buffer, 0, buffer.Length);
			return buffer;
		}

		public void Write(object Buffer)
		{
			byte[] bytes = (byte[])Buffer;
			_data.Write(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// Text is always written as UTF-8 on a binary stream here; ADO writes in the stream's
		/// Charset, Unicode by default, and refuses WriteText on a binary stream.
		/// </summary>
		public void WriteText(string Data, StreamWriteEnum Options)
		{
			Write(Encoding.UTF8.GetBytes(Options == StreamWriteEnum.adWriteLine ? Data + "\r\n" : Data));
		}

		public void Flush()
		{
		}

		/// <summary>
		/// Close only rewinds and keeps the data; an ADO Stream closed this way cannot be read or
		/// written until reopened.
		/// </summary>
		public void Close()
		{
			_data.Position = 0;
		}
	}
}
