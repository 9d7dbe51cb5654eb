/*
 * Builds the test environment: a server process shared by the "Exchange" collection, and a base
 * class that rebuilds a file-based store and an LDIF directory under the temp folder before every
 * test. Store folders and items are plain directories and files. Each one has a hidden sibling
 * .props file of tab-separated name, type and value lines, which Folder, Item and Properties write
 * and ReadProperties reads back. Reset points EXCHANGE_STORE and ACTIVE_DIRECTORY at these files,
 * so a test edits them before calling Open and inspects them afterwards. Open, ItemMetadata,
 * FolderMetadata and WaitWhile are the shared helpers for sessions, backup output and polling a
 * thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace ExchangeBackup.Tests
{
	/// <summary>
	/// Binds the server fixture to the collection name used by the test classes, so xUnit creates
	/// it once for all of them and disposes it at the end.
	/// </summary>
	[CollectionDefinition("Exchange")]
	public class ExchangeCollection : ICollectionFixture<ExchangeServer>
	{
	}

	/// <summary>
	/// The WebDAV and SMTP stand-in (stubs/ExchangeServer), started once over the tests' store.
	/// </summary>
	public class ExchangeServer : IDisposable
	{
		/// <summary>
		/// Held so that Dispose can kill the same process.
		/// </summary>
		private Process _server;

		public ExchangeServer()
		{
			// Reset runs before the start so that the folder passed in EXCHANGE_STORE already
			// exists.
			Exchange.Reset();
			// The executable is started under mono from the test output folder. Its path is quoted
			// in case it contains spaces.
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExchangeServer.exe") + "\"");
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.EnvironmentVariables["EXCHANGE_STORE"] = Exchange.Store;
			_server = Process.Start(start);
			// The first line of standard output is the ready signal. ReadLine returns null only
			// when the output closes, meaning the process ended before printing anything.
			if (_server.StandardOutput.ReadLine() == null)
			{
				throw new InvalidOperationException("The Exchange stand-in did not start: it needs ports 80 and 25, free, and root for them");
			}
		}

		public void Dispose()
		{
			// WaitForExit after Kill means the process has really ended before the test run
			// finishes.
			_server.Kill();
			_server.WaitForExit();
		}
	}

	/// <summary>
	/// Writes a fresh store and directory into a temporary folder for each test, and opens sessions on them.
	/// </summary>
	[Collection("Exchange")]
	public class Exchange
	{
		/// <summary>
		/// Every path hangs off this one temp root, so Reset can wipe all state with a single
		/// recursive delete.
		/// </summary>
		public static readonly string Root = Path.Combine(Path.GetTempPath(), "exchangebackup-tests");
		public static readonly string Store = Path.Combine(Root, "store");
		/// <summary>
		/// Mailboxes live under the domain's MBX folder, one folder per alias.
		/// </summary>
		public static readonly string Mailbox = Path.Combine(Store, "example.com", "MBX", "alice");
		public static readonly string Public = Path.Combine(Store, "example.com", "public folders");
		public static readonly string Ldif = Path.Combine(Root, "directory.ldif");
		public static readonly string Backup = Path.Combine(Root, "backup");

		public const string Organisation = "CN=Example,CN=Microsoft Exchange,CN=Services,CN=Configuration,DC=example,DC=com";
		public const string HomeMDB = "CN=Mailbox Store (EXCH01),CN=First Storage Group,CN=InformationStore,CN=EXCH01,CN=Servers," + Organisation;
		public const string Lists = "CN=Address Lists Container," + Organisation;
		/// <summary>
		/// Property lines are name, type and value separated by tabs, and each ends in a newline.
		/// These constants are fragments that tests concatenate with further lines.
		/// </summary>
		public const string Group = "DAV:contentclass\tstring\turn:content-classes:group\n";
		/// <summary>
		/// The backup tests expect an appointment with instancetype 2 to be left out of the backup.
		/// </summary>
		public const string Occurrence = "DAV:contentclass\tstring\turn:content-classes:appointment\nurn:schemas:calendar:instancetype\tint\t2\n";

		public Exchange()
		{
			Reset();
		}

		/// <summary>
		/// Rebuilds the whole root, so no test sees another test's backups, store edits or LDIF
		/// changes.
		/// </summary>
		public static void Reset()
		{
			if (Directory.Exists(Root))
			{
				Directory.Delete(Root, true);
			}
			// Creating Backup also creates Root and, in turn, the parent folder that the store
			// helpers write into.
			Directory.CreateDirectory(Backup);
			Environment.SetEnvironmentVariable("EXCHANGE_STORE", Store);
			Environment.SetEnvironmentVariable("ACTIVE_DIRECTORY", Ldif);

			// The administrator mailbox is empty but present, so GetNodes lists two mailboxes.
			Folder(Path.Combine(Store, "example.com", "MBX", "administrator"), "");
			Folder(Mailbox, "");
			Folder(Path.Combine(Mailbox, "Inbox"), "http://schemas.microsoft.com/exchange/outlookfolderclass\tstring\tIPF.Note\n");
			Item(Path.Combine(Mailbox, "Inbox", "Welcome.EML"), "Subject: Welcome\r\n\r\nHello Alice.\r\n", "");
			Item(Path.Combine(Mailbox, "Inbox", "Hidden.EML"), "Subject: Hidden\r\n\r\n", "DAV:ishidden\tbool\tTrue\n");
			Folder(Path.Combine(Mailbox, "Inbox", "Old"), "");
			Item(Path.Combine(Mailbox, "Inbox", "Old", "2005.EML"), "Subject: 2005\r\n\r\n", "");
			Folder(Path.Combine(Mailbox, "Contacts"), "http://schemas.microsoft.com/exchange/outlookfolderclass\tstring\tIPF.Contact\n");
			Item(Path.Combine(Mailbox, "Contacts", "Team.EML"), "Subject: Team\r\n\r\n", Group + "http://schemas.microsoft.com/mapi/dlmembers\tstring\t<v>Ym9i</v>\n");
			Folder(Path.Combine(Mailbox, "Calendar"), "");
			Item(Path.Combine(Mailbox, "Calendar", "Planning.EML"), "BEGIN:VCALENDAR", "DAV:contentclass\tstring\turn:content-classes:appointment\nurn:schemas:calendar:instancetype\tint\t0\n");
			Item(Path.Combine(Mailbox, "Calendar", "Occurrence.EML"), "BEGIN:VCALENDAR", Occurrence);
			Folder(Path.Combine(Mailbox, "Tasks"), "");
			Item(Path.Combine(Mailbox, "Tasks", "Report.EML"), "Subject: Report\r\n\r\n", "DAV:contentclass\tstring\turn:content-classes:task\nhttp://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/0x8101\tint\t1\nurn:schemas:contacts:nickname\tstring\tnot a task's\n");
			Folder(Path.Combine(Public, "Announcements"), "DAV:comment\tstring\tCompany news\n");
			Item(Path.Combine(Public, "Announcements", "Holidays.EML"), "Subject: Holidays\r\n\r\nClosed on 24 December.\r\n", "");
			Folder(Path.Combine(Public, "Announcements", "Archive"), "");
			Item(Path.Combine(Public, "Announcements", "Archive", "2005.EML"), "Subject: 2005\r\n\r\n", "");

			// Entries are separated by blank lines. Only one user has mailNickname, and one user
			// has neither mail nor homeMDB. The trailing newline lets tests append entries that
			// begin with a newline.
			File.WriteAllText(Ldif, string.Join("\n\n", new string[] {
				"dn: DC=example,DC=com\nobjectClass: domainDNS",
				"dn: CN=Users,DC=example,DC=com\nobjectClass: container",
				"dn: CN=Administrator,CN=Users,DC=example,DC=com\nobjectClass: top\nobjectClass: user\nmail: administrator@example.com\nhomeMDB: " + HomeMDB,
				"dn: CN=Alice,CN=Users,DC=example,DC=com\nobjectClass: top\nobjectClass: user\nmail: alice@example.com\nmailNickname: alice\nhomeMDB: " + HomeMDB,
				"dn: CN=Bob,CN=Users,DC=example,DC=com\nobjectClass: top\nobjectClass: user",
				"dn: CN=Configuration,DC=example,DC=com\nobjectClass: configuration",
				"dn: CN=Services,CN=Configuration,DC=example,DC=com\nobjectClass: container",
				"dn: CN=Microsoft Exchange,CN=Services,CN=Configuration,DC=example,DC=com\nobjectClass: msExchConfigurationContainer",
				"dn: " + Organisation + "\nobjectClass: container\nobjectClass: msExchOrganizationContainer",
				"dn: " + Lists + "\nobjectClass: msExchContainer",
				"dn: CN=All Address Lists," + Lists + "\nobjectClass: top\nobjectClass: addressBookContainer\ndisplayName: All Address Lists",
				"dn: CN=All Users,CN=All Address Lists," + Lists + "\nobjectClass: top\nobjectClass: addressBookContainer\ndisplayName: All Users\npurportedSearch: (mailNickname=*)",
			}) + "\n");
		}

		public static void Folder(string path, string properties)
		{
			Directory.CreateDirectory(path);
			Properties(path, properties);
		}

		public static void Item(string path, string content, string properties)
		{
			File.WriteAllText(path, content);
			Properties(path, properties);
		}

		private static string PropertiesFile(string path)
		{
			// For a/b/c.EML the properties file is a/b/.c.EML.props. For a folder, the file sits
			// beside the folder rather than inside it.
			return Path.Combine(Path.GetDirectoryName(path), "." + Path.GetFileName(path) + ".props");
		}

		public static void Properties(string path, string properties)
		{
			// UTF8Encoding(false) writes no byte order mark, so the file starts directly with the
			// first property name.
			File.WriteAllText(PropertiesFile(path), properties, new UTF8Encoding(false));
		}

		public static string ReadProperties(string path)
		{
			// A missing properties file reads as an empty string, so asserts that look inside it
			// fail instead of throwing.
			return File.Exists(PropertiesFile(path)) ? File.ReadAllText(PropertiesFile(path)) : "";
		}

		public static Session Open()
		{
			Session session = new Session();
			// SessionTests checks that this logon also resolves homeMDB and the store and address
			// list paths.
			session.Open("example.com", "example.com", "administrator", "secret");
			return session;
		}

		public static Metadata ItemMetadata(string file)
		{
			using (Stream stream = File.OpenRead(file))
			{
				// Reads the metadata of one item zip, and the stream is closed once the call
				// returns.
				return RestoreManager.GetMetadataFromZip(stream);
			}
		}

		public static Metadata FolderMetadata(string folder)
		{
			return RestoreManager.GetMetadata(new DirectoryInfo(folder));
		}

		public static void WaitWhile(Func<bool> running)
		{
			// Polls at most 600 times at 100 ms intervals, about one minute, and returns without
			// error if the condition still holds.
			for (int i = 0; i < 600 && running(); i++)
			{
				System.Threading.Thread.Sleep(100);
			}
		}
	}
}
