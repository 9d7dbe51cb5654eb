/*
 * Checks Session.Open, including its argument and logon checks and the store and directory paths
 * it derives. Also checks GetNodes and GetChildNodes listings of mailboxes, public folders and
 * address lists, including the placeholder strings returned for an empty or unopenable node.
 */
using System;
using Xunit;

namespace ExchangeBackup.Tests
{
	[Collection("Exchange")]
	public class SessionTests : Exchange
	{
		[Fact]
		public void Open_connects_to_the_store_and_the_directory()
		{
			Session session = Open();

			Assert.True(session.IsOpened);
			Assert.Equal(HomeMDB, session.HomeMDB);
			// Some components differ in letter case from the Organisation constant, and
			// Assert.Equal compares case exactly.
			Assert.Equal("LDAP://CN=Address Lists Container,CN=Example,CN=microsoft exchange,CN=services,CN=configuration,DC=example,DC=com", session.AdressListStorePath);
			Assert.Equal("file://./backofficestorage/example.com/Public Folders", session.PublicStorePath);
			Assert.Equal("file://./backofficestorage/example.com/MBX", session.MailBoxStorePath);
		}

		[Fact]
		public void Open_refuses_missing_credentials_and_unknown_servers()
		{
			Session session = new Session();

			// Each null argument must throw ArgumentNullException naming its own parameter.
			Assert.Equal("domain", Assert.Throws<ArgumentNullException>(() => session.Open("example.com", null, "administrator", "secret")).ParamName);
			Assert.Equal("user", Assert.Throws<ArgumentNullException>(() => session.Open("example.com", "example.com", null, "secret")).ParamName);
			Assert.Equal("password", Assert.Throws<ArgumentNullException>(() => session.Open("example.com", "example.com", "administrator", null)).ParamName);
			Assert.Throws<LogonException>(() => session.Open("nowhere.org", "example.com", "administrator", "secret"));
			// Renaming every homeMDB attribute leaves the logon user without a mailbox store, so
			// Open throws LogonException and the session stays closed.
			System.IO.File.WriteAllText(Ldif, System.IO.File.ReadAllText(Ldif).Replace("\nhomeMDB: ", "\ndescription: "));
			Assert.Throws<LogonException>(() => session.Open("example.com", "example.com", "administrator", "secret"));
			Assert.False(session.IsOpened);
		}

		[Fact]
		public void GetNodes_lists_roots_and_children()
		{
			Session session = Open();

			// Every expected list is in alphabetical order.
			Assert.Equal(new string[] { "administrator", "alice" }, session.GetNodes("MailBoxes", ""));
			Assert.Equal(new string[] { "Announcements" }, session.GetNodes("Public Folders", ""));
			Assert.Equal(new string[] { "All Address Lists" }, session.GetNodes("Address Lists", ""));
			Assert.Equal(new string[] { "Calendar", "Contacts", "Inbox", "Tasks" }, session.GetNodes("MailBoxes", "alice"));
			Assert.Equal(new string[] { "Old" }, session.GetNodes("MailBoxes", "alice/Inbox"));
			Assert.Equal(new string[] { "Archive" }, session.GetNodes("Public Folders", "Announcements"));
			Assert.Equal(new string[] { "All Users" }, session.GetNodes("Address Lists", "All Address Lists"));
			IDirectory alice = new MailBox("alice@example.com", session, null);
			alice.Open();
			// GetDirectories is keyed by href path relative to the mailbox, with leading and
			// trailing slashes.
			Assert.IsType<MailBoxFolder>(alice.GetDirectories()["/Inbox/"]);
		}

		[Fact]
		public void GetNodes_reports_empty_and_unopenable_nodes()
		{
			Session session = Open();

			// GetNodes returns placeholders instead of throwing: one for a folder with no
			// subfolders, and another for an unknown mailbox, which also sets SessionError.
			Assert.Equal(new string[] { "No Objects Found" }, session.GetNodes("MailBoxes", "alice/Contacts"));
			Assert.Equal(new string[] { "Error in Opening Object" }, session.GetNodes("MailBoxes", "nobody"));
			Assert.NotEqual("", session.SessionError);
		}

		[Fact]
		public void GetChildNodes_lists_on_a_thread()
		{
			Session session = Open();

			// GetChildNodes returns at once, and the names are read from getNodeList after
			// isProcessRunning clears.
			session.GetChildNodes("MailBoxes", "alice");
			WaitWhile(() => session.isProcessRunning);

			Assert.Equal(new string[] { "Calendar", "Contacts", "Inbox", "Tasks" }, session.getNodeList);
		}
	}
}
