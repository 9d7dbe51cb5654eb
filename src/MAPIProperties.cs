/*
 * Maps an Exchange item's content class to the WebDAV property names to query for it. Journal
 * entries, tasks and notes each have a fixed list. Each list mixes httpmail fields with MAPI
 * properties addressed by a GUID and a numeric id under the schemas.microsoft.com/mapi/id URL. Any
 * other class gets the short message list when the caller asks for minimized objects, and null
 * otherwise.
 */
namespace ExchangeBackup
{
	/// <summary>
	/// Exchange properties backed up for the items whose own fields are not enough.
	/// </summary>
	public class MAPIProperties
	{
		/// <summary>
		/// With the constructor private, the class cannot be instantiated; callers use only its
		/// static members and nested lists.
		/// </summary>
		private MAPIProperties()
		{
		}

		/// <summary>
		/// Basic message properties, for a retry with minimized objects.
		/// </summary>
		private static string[] _minMessage = new string[]
		{
			"urn:schemas:httpmail:subject",
			"urn:schemas:httpmail:from",
			"urn:schemas:httpmail:to",
			"urn:schemas:httpmail:cc",
			"urn:schemas:httpmail:datereceived",
			"urn:schemas:httpmail:importance"
		};

		public class Journal
		{
			public static string[] Properties = new string[]
			{
				"urn:schemas:httpmail:subject",
				"urn:schemas:httpmail:textdescription",
				"http://schemas.microsoft.com/mapi/id/{0006200A-0000-0000-C000-000000000046}/0x8700",
				"http://schemas.microsoft.com/mapi/id/{0006200A-0000-0000-C000-000000000046}/0x8706",
				"http://schemas.microsoft.com/mapi/id/{0006200A-0000-0000-C000-000000000046}/0x8707",
				"http://schemas.microsoft.com/mapi/id/{0006200A-0000-0000-C000-000000000046}/0x8708",
				"http://schemas.microsoft.com/mapi/id/{0006200A-0000-0000-C000-000000000046}/0x8712"
			};
		}

		public class Task
		{
			public static string[] Properties = new string[]
			{
				"urn:schemas:httpmail:subject",
				"urn:schemas:httpmail:textdescription",
				"urn:schemas:httpmail:importance",
				"http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/0x8101",
				"http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/0x8102",
				"http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/0x8104",
				"http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/0x8105",
				"http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/0x810f",
				"http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/0x811c"
			};
		}

		public class Note
		{
			public static string[] Properties = new string[]
			{
				"urn:schemas:httpmail:subject",
				"urn:schemas:httpmail:textdescription",
				"http://schemas.microsoft.com/mapi/id/{0006200E-0000-0000-C000-000000000046}/0x8b00",
				"http://schemas.microsoft.com/mapi/id/{0006200E-0000-0000-C000-000000000046}/0x8b02",
				"http://schemas.microsoft.com/mapi/id/{0006200E-0000-0000-C000-000000000046}/0x8b03",
				"http://schemas.microsoft.com/mapi/id/{0006200E-0000-0000-C000-000000000046}/0x8b04",
				"http://schemas.microsoft.com/mapi/id/{0006200E-0000-0000-C000-000000000046}/0x8b05"
			};
		}

		/// <summary>
		/// Gets the properties to query for the items of a content class: null where the item's own fields are kept.
		/// </summary>
		public static string[] GetPropertiesByContentClass(string contentClass, bool minMessage)
		{
			// The string switch compares ordinally and with case, so "urn:content-classes:Task" or
			// a null class matches no case and falls through. The three classes matched here
			// return their full list whatever minMessage is.
			switch (contentClass)
			{
				case "urn:content-classes:activity":
					// Each call hands back the same static array instance, not a copy, so anything
					// written into the result shows in every later lookup.
					return Journal.Properties;
				case "urn:content-classes:task":
					return Task.Properties;
				case "urn:content-classes:note":
					return Note.Properties;
			}
			// Every other content class, messages included, ends up here. For example,
			// ("urn:content-classes:message", true) gives the six httpmail fields, while the same
			// class with false gives null.
			if (minMessage)
			{
				return _minMessage;
			}
			return null;
		}
	}
}
