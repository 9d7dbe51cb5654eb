/*
 * Collects records of a message, a path and an optional exception in memory, in the order added,
 * and renders them as one XML document with a log root and one item element per record. AddEntry
 * appends to the list and SerializeToXml reads it without clearing it, so calls can be interleaved
 * and repeated.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Xml;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace ExchangeBackup
{
	public class ProcessLog
	{
		private struct ProcessEntry
		{
			public string message;
			public string path;
			public Exception ex;
		}

		ArrayList _logList;

		public ProcessLog()
		{
			_logList = new ArrayList();
		}

		public void AddEntry(string message, string path, Exception ex)
		{
			ProcessEntry entry;
			entry.message = message;
			entry.path = path;
			entry.ex = ex;

			_logList.Add(entry);
		}

		public XmlDocument SerializeToXml()
		{
			XmlDocument retDoc = new XmlDocument();
			// Seeding an empty log root gives DocumentElement a node to append items to.
			retDoc.LoadXml("<log></log>");

			foreach(ProcessEntry item in _logList)
			{
				XmlNode entryNode = retDoc.CreateElement("item");

				XmlAttribute pathAttribute = retDoc.CreateAttribute("item");
				pathAttribute.Value = item.path;
				entryNode.Attributes.Append(pathAttribute);

				XmlAttribute messageAttribute = retDoc.CreateAttribute("message");
				messageAttribute.Value = item.message;
				entryNode.Attributes.Append(messageAttribute);

				if(item.ex != null)
				{
					XmlDocument exDoc = ExceptionManager.SerializeToXml(item.ex, (NameValueCollection)null);

					XmlNode exNode = retDoc.CreateElement("Exception");
					
					// Only the children of the exception document's root are copied, so the
					// Exception element replaces that root.
					exNode.InnerXml = exDoc.DocumentElement.InnerXml;
					
					entryNode.AppendChild(exNode);
				}

				retDoc.DocumentElement.AppendChild(entryNode);
			}

			return retDoc;
		}

		public int Count
		{
			get{return _logList.Count;}
		}
	}
}
