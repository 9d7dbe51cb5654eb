/*
 * Holds descriptive fields and a name-value property array for one item, with an optional link to
 * a parent Metadata, and exposes a lazily created BinaryFormatter shared by every instance. Both
 * classes are marked Serializable, so a binary formatter writes each object's fields, following
 * the Parent reference up the chain.
 */
using System;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace ExchangeBackup
{
	[Serializable()]
	public class Metadata
	{
		private static object _lockFlag = new object();
		private static System.Runtime.Serialization.Formatters.Binary.BinaryFormatter _serializerInstance = null;

		private Metadata _parent = null;
		private string _contentClass = null;
		private string _mapiClass = null;
		private string _displayName = null;
		private string _contentType = null;
		private MetadataProperty[] _properties;
		private string _href = null;

		[XmlIgnore()]
		public static System.Runtime.Serialization.Formatters.Binary.BinaryFormatter MetadataSerializer
		{ 
			get
			{
				// The lock makes concurrent first calls create only one formatter, and later calls
				// return that same instance.
				lock(_lockFlag)
				{
					if(_serializerInstance == null)
					{
						_serializerInstance = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
					}
				}

				return _serializerInstance;
			}
		}

		public Metadata()
		{

		}

		public string GetProperty(string propertyName)
		{
			// Scans linearly and returns the first property whose name matches exactly, as
			// Value.ToString(); Properties must be assigned before calling, and null comes back
			// when no name matches.
			foreach(MetadataProperty property in _properties)
			{
				if(property.Name == propertyName)
				{
					return property.Value.ToString();
				}
			}
			return null;
		}

		#region Properties

		public string ContentClass
		{
			get{return _contentClass;}
			set{_contentClass = value;}
		}

		public string MapiClass
		{
			get{return _mapiClass;}
			set{_mapiClass = value;}
		}

		public string DisplayName
		{
			get{return _displayName;}
			set{_displayName = value;}
		}

		public string ContentType
		{
			get{return _contentType;}
			set{_contentType = value;}
		}


		public string Href
		{
			get{return _href;}
			set{_href = value;}
		}

		public MetadataProperty[] Properties
		{
			get{return _properties;}
			set{_properties = value;}
		}

		public Metadata Parent
		{
			get{return _parent;}
			set{_parent = value;}
		}
		#endregion
	}

	[Serializable()] 
	public class MetadataProperty
	{
		public string Name;
		public object Value;

		public MetadataProperty()
		{
		}

		public MetadataProperty(string propertyName, object propertyValue)
		{
			Name = propertyName;
			Value = propertyValue;
		}
	}
}
