// Stand-in for Microsoft's Exception Management Application Block
// (Microsoft.ApplicationBlocks.ExceptionManagement): the base of the library's exceptions, and the
// XML description of an exception that ProcessLog writes into its log.
using System;
using System.Collections.Specialized;
using System.Runtime.Serialization;
using System.Xml;

namespace Microsoft.ApplicationBlocks.ExceptionManagement
{
	[Serializable]
	public class BaseApplicationException : ApplicationException
	{
		public BaseApplicationException() : base()
		{
		}

		public BaseApplicationException(string message) : base(message)
		{
		}

		public BaseApplicationException(string message, Exception inner) : base(message, inner)
		{
		}

		protected BaseApplicationException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}

	public sealed class ExceptionManager
	{
		private ExceptionManager()
		{
		}

		/// <summary>
		/// Describes an exception: its type, message, source and stack trace, its inner exceptions
		/// nested in turn, then the additional information where there is some.
		/// </summary>
		public static XmlDocument SerializeToXml(Exception exception, NameValueCollection additionalInfo)
		{
			XmlDocument document = new XmlDocument();
			XmlElement parent = document.CreateElement("Exception");
			document.AppendChild(parent);
			for (Exception current = exception; current != null; current = current.InnerException)
			{
				XmlElement node = parent;
				if (current != exception)
				{
					node = document.CreateElement("InnerException");
					parent.AppendChild(node);
				}
				AppendText(node, "Type", current.GetType().FullName);
				AppendText(node, "Message", current.Message);
				AppendText(node, "Source", current.Source);
				AppendText(node, "StackTrace", current.StackTrace);
				parent = node;
			}
			if (additionalInfo != null)
			{
				XmlElement information = document.CreateElement("AdditionalInformation");
				foreach (string name in additionalInfo)
				{
					XmlElement property = document.CreateElement("Property");
					property.SetAttribute("name", name);
					property.SetAttribute("value", additionalInfo[name]);
					information.AppendChild(property);
				}
				document.DocumentElement.AppendChild(information);
			}
			return document;
		}

		private static void AppendText(XmlElement parent, string name, string text)
		{
			XmlElement element = parent.OwnerDocument.CreateElement(name);
			element.InnerText = text == null ? "" : text;
			parent.AppendChild(element);
		}
	}
}
