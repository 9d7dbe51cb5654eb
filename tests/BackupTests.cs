/*
 * Runs backups through Session and BackupManager against the fresh store and directory that the
 * Exchange base class writes before each test, then inspects the tree written on disk. Each
 * backed-up folder is expected as a directory whose metadata FolderMetadata reads. Each item is
 * expected as a zip ending in .item.rbexag that holds the item under its own name beside a
 * directory.metadata entry. Tests run synchronously through startBackup, or on a thread through
 * initiateBackup polled with WaitWhile, and then read progress and error state from the session.
 * The Collection attribute keeps these tests in one xUnit collection, so they share the one server
 * fixture and do not run in parallel over the same temporary folder.
 */
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace ExchangeBackup.Tests
{
	[Collection("Exchange")]
	public class BackupTests : Exchange
	{
		[Fact]
		public void Backup_of_all_mailboxes_writes_a_folder_per_level_and_a_zip_per_item()
		{
			Session session = Open();

			// An empty node name backs up every mailbox, so the output holds one folder per
			// mailbox and, below it, one folder per store folder.
			Assert.True(session.startBackup("MailBoxes", "", "", Backup));

			Assert.Equal("MailBox", FolderMetadata(Path.Combine(Backup, "alice")).ContentType);
			Assert.Equal("/alice/Inbox/", FolderMetadata(Path.Combine(Backup, "alice", "Inbox")).Href);
			// Folder metadata keeps the href path, which starts and ends with a slash, but the
			// test expects no DAV:displayname property on it.
			Assert.Null(FolderMetadata(Path.Combine(Backup, "alice", "Inbox")).GetProperty("DAV:displayname"));
			Assert.Equal("/alice/Inbox/Old/", FolderMetadata(Path.Combine(Backup, "alice", "Inbox", "Old")).Href);
			// The using block releases the zip file handle before the next test's Reset deletes
			// the whole tree.
			using (ZipFile zip = new ZipFile(Path.Combine(Backup, "alice", "Inbox", "Welcome.EML.item.rbexag")))
			{
				Assert.NotNull(zip.GetEntry("Welcome.EML"));
				Assert.NotNull(zip.GetEntry("directory.metadata"));
			}
			Assert.False(session.hasBackupErrors);
		}

		[Fact]
		public void Backup_on_a_thread_reports_its_progress()
		{
			Session session = Open();

			// With the node "alice" the mailbox itself is the backup root, so Inbox lands directly
			// under Backup, as the last assert checks.
			session.initiateBackup("MailBoxes", "alice", "", Backup);
			// WaitWhile gives up silently after about a minute, so a backup that never finishes
			// shows up as a failure in the asserts below.
			WaitWhile(() => session.isBackupRunning);

			Assert.True(session.isBackupSuccess);
			Assert.True(session.ObjectCount > 0);
			Assert.True(session.ObjectDoneCount > 0);
			// Once the thread ends, every sub-object that was counted must also be counted as
			// done.
			Assert.Equal(session.SubObjectCount, session.SubObjectDoneCount);
			// CBackupObject names the object being processed, and for this node it starts with the
			// mailbox name.
			Assert.StartsWith("alice", session.CBackupObject);
			Assert.True(File.Exists(Path.Combine(Backup, "Inbox", "Welcome.EML.item.rbexag")));
		}

		[Fact]
		public void Backup_of_a_folder_node_takes_that_folder_only()
		{
			Session session = Open();

			// Backup nodes are separated with backslashes here. A folder node makes Backup the
			// folder itself, so only its own items, such as 2005.EML, appear and the parent's
			// Welcome.EML does not.
			Assert.True(session.startBackup("MailBoxes", "alice\\Inbox\\Old", "", Backup));

			Assert.Equal("/alice/Inbox/Old/", FolderMetadata(Backup).Href);
			Assert.True(File.Exists(Path.Combine(Backup, "2005.EML.item.rbexag")));
			Assert.False(File.Exists(Path.Combine(Backup, "Welcome.EML.item.rbexag")));
		}

		[Fact]
		public void Backup_keeps_items_by_their_content_class()
		{
			Assert.True(Open().startBackup("MailBoxes", "alice", "", Backup));

			// Items are filtered by their properties: Hidden.EML has DAV:ishidden set, and
			// Occurrence.EML is an appointment with instancetype 2, while Planning.EML, with
			// instancetype 0, is kept.
			Assert.False(File.Exists(Path.Combine(Backup, "Inbox", "Hidden.EML.item.rbexag")));
			Assert.True(File.Exists(Path.Combine(Backup, "Calendar", "Planning.EML.item.rbexag")));
			Assert.False(File.Exists(Path.Combine(Backup, "Calendar", "Occurrence.EML.item.rbexag")));
			// The task keeps its task property, with the int 1 read back as the string "1", and
			// drops the contacts nickname that the store item also carries.
			Metadata task = ItemMetadata(Path.Combine(Backup, "Tasks", "Report.EML.item.rbexag"));
			Assert.Equal("urn:content-classes:task", task.ContentClass);
			Assert.Equal("1", task.GetProperty("http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/0x8101"));
			Assert.Null(task.GetProperty("urn:schemas:contacts:nickname"));
			// The store gives Welcome.EML no properties, yet its metadata is expected to carry the
			// IPM.Note MAPI class and a display name equal to the file name.
			Metadata message = ItemMetadata(Path.Combine(Backup, "Inbox", "Welcome.EML.item.rbexag"));
			Assert.Equal("IPM.Note", message.MapiClass);
			Assert.Equal("Welcome.EML", message.GetProperty("DAV:displayname"));
		}

		[Fact]
		public void Backup_reads_distribution_list_members_over_WebDAV()
		{
			Assert.True(Open().startBackup("MailBoxes", "alice", "", Backup));

			// Team.EML is a group item, and its dlmembers value must reach the metadata exactly as
			// Reset wrote it.
			Assert.Equal("<v>Ym9i</v>", ItemMetadata(Path.Combine(Backup, "Contacts", "Team.EML.item.rbexag")).GetProperty("http://schemas.microsoft.com/mapi/dlmembers"));
		}

		[Fact]
		public void Backup_reports_a_failed_item_and_goes_on_with_the_others()
		{
			// Both group items get an unclosed dlmembers value. The asserts expect the error
			// message to name Broken.EML, no zip for it, and Team.EML still backed up.
			Item(Path.Combine(Mailbox, "Contacts", "Broken.EML"), "", Group + "http://schemas.microsoft.com/mapi/dlmembers\tstring\t<v>unclosed\n");
			Item(Path.Combine(Mailbox, "Contacts", "Bad.EML"), "", Group + "http://schemas.microsoft.com/mapi/dlmembers\tstring\t<v>unclosed\n");
			Session session = Open();

			session.startBackup("MailBoxes", "alice", "", Backup);

			Assert.True(session.hasBackupErrors);
			Assert.Contains("Broken.EML", session.BackupErrorMessage);
			Assert.False(File.Exists(Path.Combine(Backup, "Contacts", "Broken.EML.item.rbexag")));
			Assert.True(File.Exists(Path.Combine(Backup, "Contacts", "Team.EML.item.rbexag")));
		}

		[Fact]
		public void Backup_reports_a_mailbox_it_cannot_open_and_public_folders_it_cannot_list()
		{
			// The added user has mail and homeMDB but no folder in the store, so its mailbox
			// cannot be opened. startBackup still returns true, records the error and writes the
			// other mailboxes.
			File.AppendAllText(Ldif, "\ndn: CN=Dave,CN=Users,DC=example,DC=com\nobjectClass: top\nobjectClass: user\nmail: dave@example.com\nhomeMDB: " + HomeMDB + "\n");
			Session session = Open();

			Assert.True(session.startBackup("MailBoxes", "", "", Backup));

			Assert.True(session.hasBackupErrors);
			Assert.Contains("dave@example.com", session.BackupErrorMessage);
			Assert.True(File.Exists(Path.Combine(Backup, "alice", "Inbox", "Welcome.EML.item.rbexag")));

			// With the public folder tree gone, listing fails and startBackup returns false.
			Directory.Delete(Public, true);
			Assert.False(session.startBackup("Public Folders", "", "", Backup));
		}

		[Fact]
		public void Backup_progress_counts_a_content_class_with_no_items_to_take()
		{
			// Each target folder ends up with one plain item and one occurrence that backup leaves
			// out. The done count is expected to be 2 in both, so the content class with nothing
			// to take still counts.
			File.Delete(Path.Combine(Mailbox, "Calendar", "Planning.EML"));
			Item(Path.Combine(Mailbox, "Calendar", "Status.EML"), "Subject: Status\r\n\r\n", "");
			Item(Path.Combine(Public, "Announcements", "Archive", "1999.EML"), "BEGIN:VCALENDAR", Occurrence);
			Session session = Open();

			Assert.True(session.startBackup("MailBoxes", "alice\\Calendar", "", Backup));
			Assert.Equal(2, session.SubObjectDoneCount);
			Assert.True(session.startBackup("Public Folders", "Announcements\\Archive", "", Backup));
			Assert.Equal(2, session.SubObjectDoneCount);
		}

		[Fact]
		public void Backup_in_append_mode_takes_only_what_is_missing()
		{
			// The name is 230 + 4 = 234 characters long. The asserts expect it stored as
			// longitem0.EML.item.rbexag, both in the mailbox and in the public folder.
			string longName = new string('L', 230) + ".EML";
			Item(Path.Combine(Mailbox, "Inbox", longName), "Subject: Long\r\n\r\n", "");
			Item(Path.Combine(Public, "Announcements", longName), "Subject: Long\r\n\r\n", "");
			Session session = Open();
			IDirectory alice = new MailBox("alice@example.com", session, null);
			IDirectory announcements = null, lists = null;
			// These loops keep the last public folder and the last address list; the tree Reset
			// builds holds one of each at the top level.
			foreach (IDirectory folder in session.PublicFolders) announcements = folder;
			foreach (IDirectory list in session.GetAdressLists()) lists = list;
			BackupManager manager = new BackupManager();
			// The three targets are backed up directly through BackupManager in Append mode. The
			// lambda lets the test run the same three calls twice.
			System.Action backUp = () =>
			{
				manager.ExBackup(Path.Combine(Backup, "alice"), alice, BackupMode.Append);
				manager.ExBackup(Path.Combine(Backup, "public"), announcements, BackupMode.Append);
				manager.ExBackup(Path.Combine(Backup, "lists"), lists, BackupMode.Append);
			};
			backUp();
			string[] kept = {
				Path.Combine(Backup, "alice", "directory.metadata.rbexag"), Path.Combine(Backup, "alice", "Inbox", "directory.metadata.rbexag"),
				Path.Combine(Backup, "alice", "Inbox", "Welcome.EML.item.rbexag"), Path.Combine(Backup, "alice", "Inbox", "longitem0.EML.item.rbexag"),
				Path.Combine(Backup, "public", "directory.metadata.rbexag"), Path.Combine(Backup, "public", "longitem0.EML.item.rbexag"),
				Path.Combine(Backup, "lists", "directory.metadata.rbexag") };
			// Every file from the first run is overwritten with a marker, and New.EML is added to
			// the store. After the second run the markers must survive, showing that nothing
			// already present was rewritten, while New.EML is still taken.
			foreach (string file in kept) File.WriteAllText(file, "kept");
			Item(Path.Combine(Mailbox, "Inbox", "New.EML"), "Subject: New\r\n\r\n", "");

			backUp();

			foreach (string file in kept) Assert.Equal("kept", File.ReadAllText(file));
			Assert.True(File.Exists(Path.Combine(Backup, "alice", "Inbox", "New.EML.item.rbexag")));
		}

		[Fact]
		public void Backup_of_public_folders_takes_every_level()
		{
			Assert.True(Open().startBackup("Public Folders", "", "", Backup));

			Metadata folder = FolderMetadata(Path.Combine(Backup, "Announcements"));
			Assert.Equal("PublicFolder", folder.ContentType);
			Assert.Equal("Company news", folder.GetProperty("DAV:comment"));
			Assert.True(File.Exists(Path.Combine(Backup, "Announcements", "Holidays.EML.item.rbexag")));
			Assert.True(File.Exists(Path.Combine(Backup, "Announcements", "Archive", "2005.EML.item.rbexag")));
		}

		[Fact]
		public void Backup_of_address_lists_nests_them()
		{
			Assert.True(Open().startBackup("Address Lists", "", "", Backup));

			Metadata list = FolderMetadata(Path.Combine(Backup, "All Address Lists"));
			Assert.Equal("AddressList", list.ContentType);
			Assert.Equal("CN=All Address Lists", list.Href);
			Metadata nested = FolderMetadata(Path.Combine(Backup, "All Address Lists", "All Users"));
			Assert.Equal("CN=All Users,CN=All Address Lists", nested.Href);
			Assert.Equal("(mailNickname=*)", nested.GetProperty("purportedSearch"));
		}

		[Fact]
		public void CancelBackup_stops_the_running_backup()
		{
			// 3000 items keep the backup running long enough to cancel it midway.
			for (int i = 0; i < 3000; i++)
			{
				File.WriteAllText(Path.Combine(Mailbox, "Inbox", "Item" + i + ".EML"), "Subject: " + i + "\r\n\r\n");
			}
			Session session = Open();
			// Cancelling while nothing runs must not throw, and must not stop the session from
			// starting a backup afterwards.
			session.cancelBackup();

			session.initiateBackup("MailBoxes", "alice\\Inbox", "", Backup);
			// Waiting for the first zip ensures the thread is already copying items when the
			// cancel arrives.
			WaitWhile(() => !File.Exists(Path.Combine(Backup, "Item0.EML.item.rbexag")));
			session.cancelBackup();

			Assert.False(session.isBackupRunning);
			Assert.False(session.isBackupSuccess);
			// Fewer than 3000 zips shows that the loop stopped early.
			Assert.True(Directory.GetFiles(Backup, "*.item.rbexag").Length < 3000);
		}
	}
}
