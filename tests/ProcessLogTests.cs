/*
 * Checks that ProcessLog counts its entries and serialises them under a log root, with one item
 * element per entry. Each element carries item and message attributes, plus an Exception child
 * only when an exception was given. The XML of that child must name both the outer and inner
 * exception types and messages.
 */
using System;
using System.Xml;
using Xunit;

namespace ExchangeBackup.Tests
{
	public class ProcessLogTests
	{
		[Fact]
		public void SerializeToXml_writes_an_item_per_entry_with_its_exception()
		{
			ProcessLog log = new ProcessLog();
			// A null exception must produce no Exception child.
			log.AddEntry("Backed up", "alice", null);
			log.AddEntry("Failed", "alice/Inbox", new BackupException("Failed to backup", new InvalidOperationException("store gone")));

			XmlDocument xml = log.SerializeToXml();

			Assert.Equal(2, log.Count);
			Assert.Equal("log", xml.DocumentElement.Name);
			XmlNodeList items = xml.SelectNodes("/log/item");
			Assert.Equal("alice", items[0].Attributes["item"].Value);
			Assert.Equal("Backed up", items[0].Attributes["message"].Value);
			Assert.Null(items[0].SelectSingleNode("Exception"));
			Assert.Equal("alice/Inbox", items[1].Attributes["item"].Value);
			XmlNode exception = items[1].SelectSingleNode("Exception");
			Assert.Contains("ExchangeBackup.BackupException", exception.InnerXml);
			Assert.Contains("Failed to backup", exception.InnerXml);
			Assert.Contains("System.InvalidOperationException", exception.InnerXml);
			Assert.Contains("store gone", exception.InnerXml);
		}
	}
}
