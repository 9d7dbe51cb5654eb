/*
 * Backs up part of the store, then damages the store or the directory file and restores through
 * Session or RestoreManager. The tests then check that folders, items, properties and directory
 * entries came back. Helpers edit the LDIF text directly: RemoveMailbox strips one user's mailbox
 * attributes and deletes its store folder, and Alice cuts out that user's whole entry. Restore
 * runs synchronously through startRestore, or on a thread through initiateRestore polled with
 * WaitWhile. The folder given as the restore root decides what is restored.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ExchangeBackup.Tests
{
	[Collection("Exchange")]
	public class RestoreTests : Exchange
	{
		private static void BackUpAlice()
		{
			Assert.True(Open().startBackup("MailBoxes", "alice", "", Backup));
		}

		/// <summary>
		/// Leaves Alice a user without a mailbox: no mail, alias or homeMDB, and nothing in the store.
		/// </summary>
		private static void RemoveMailbox()
		{
			// The text being replaced must match the lines Reset wrote exactly, including their
			// order, or nothing is removed.
			File.WriteAllText(Ldif, File.ReadAllText(Ldif).Replace("mail: alice@example.com\nmailNickname: alice\nhomeMDB: " + HomeMDB + "\n", ""));
			Directory.Delete(Mailbox, true);
		}

		private static string Alice(string ldif)
		{
			int alice = ldif.IndexOf("dn: CN=Alice,");
			// Returns the entry from its dn line through the blank line after it, both newlines
			// included. For an LDIF without the entry, IndexOf gives -1 and Substring throws.
			return ldif.Substring(alice, ldif.IndexOf("\n\n", alice) + 2 - alice);
		}

		[Fact]
		public void Restore_of_a_mailbox_brings_back_its_folders_and_items()
		{
			BackUpAlice();
			File.Delete(Path.Combine(Mailbox, "Inbox", "Welcome.EML"));
			// The stray item must disappear, so a full restore replaces the folder's contents
			// rather than adding to them.
			File.WriteAllText(Path.Combine(Mailbox, "Inbox", "Stray.EML"), "Subject: Stray\r\n\r\n");
			Directory.Delete(Path.Combine(Mailbox, "Contacts"), true);
			Session session = Open();

			Assert.True(session.startRestore(Backup));

			Assert.Equal("Subject: Welcome\r\n\r\nHello Alice.\r\n", File.ReadAllText(Path.Combine(Mailbox, "Inbox", "Welcome.EML")));
			Assert.False(File.Exists(Path.Combine(Mailbox, "Inbox", "Stray.EML")));
			Assert.True(File.Exists(Path.Combine(Mailbox, "Inbox", "Old", "2005.EML")));
			Assert.Contains("outlookfolderclass\tstring\tIPF.Contact", ReadProperties(Path.Combine(Mailbox, "Contacts")));
			string team = ReadProperties(Path.Combine(Mailbox, "Contacts", "Team.EML"));
			Assert.Contains("DAV:contentclass\tstring\turn:content-classes:group", team);
			Assert.Contains("http://schemas.microsoft.com/mapi/dlmembers\tstring\t<v>Ym9i</v>", team);
			Assert.Contains("urn:schemas:calendar:instancetype\tint\t0", ReadProperties(Path.Combine(Mailbox, "Calendar", "Planning.EML")));
			Assert.False(session.hasRestoreErrors);
		}

		[Fact]
		public void Restore_of_only_missed_items_keeps_the_items_that_are_there()
		{
			BackUpAlice();
			File.WriteAllText(Path.Combine(Mailbox, "Inbox", "Welcome.EML"), "Subject: Changed\r\n\r\n");
			File.Delete(Path.Combine(Mailbox, "Inbox", "Old", "2005.EML"));

			// OnlyMissed must keep the changed Welcome.EML and bring back only the deleted
			// 2005.EML.
			new RestoreManager().Restore(Backup, Open(), RestoreMode.OnlyMissed);

			Assert.Equal("Subject: Changed\r\n\r\n", File.ReadAllText(Path.Combine(Mailbox, "Inbox", "Welcome.EML")));
			Assert.True(File.Exists(Path.Combine(Mailbox, "Inbox", "Old", "2005.EML")));
		}

		[Fact]
		public void Restore_of_a_public_folder_on_a_thread_creates_it_again()
		{
			Assert.True(Open().startBackup("Public Folders", "", "", Backup));
			Directory.Delete(Path.Combine(Public, "Announcements"), true);
			Session session = Open();

			// Restoring from the folder's own backup directory targets just that public folder.
			session.initiateRestore(Path.Combine(Backup, "Announcements"));
			WaitWhile(() => session.isRestoreRunning);

			Assert.True(session.isRestoreSuccess);
			Assert.Contains("DAV:comment\tstring\tCompany news", ReadProperties(Path.Combine(Public, "Announcements")));
			Assert.Equal("Subject: Holidays\r\n\r\nClosed on 24 December.\r\n", File.ReadAllText(Path.Combine(Public, "Announcements", "Holidays.EML")));
			Assert.True(File.Exists(Path.Combine(Public, "Announcements", "Archive", "2005.EML")));
		}

		[Fact]
		public void Restore_of_address_lists_creates_and_updates_them_in_the_directory()
		{
			Assert.True(Open().startBackup("Address Lists", "", "", Backup));
			string ldif = File.ReadAllText(Ldif);
			int nested = ldif.IndexOf("dn: CN=All Users");
			// The LDIF is cut before the nested list, which drops it and every entry after it, and
			// the top list is renamed. The restore must bring back the nested list and the
			// original name.
			File.WriteAllText(Ldif, ldif.Substring(0, nested).Replace("displayName: All Address Lists", "displayName: Renamed"));
			Session session = Open();

			Assert.True(session.startRestore(Path.Combine(Backup, "All Address Lists")));

			Assert.Equal(new string[] { "All Users" }, session.GetNodes("Address Lists", "All Address Lists"));
			ldif = File.ReadAllText(Ldif);
			Assert.Contains("displayName: All Address Lists", ldif);
			Assert.Contains("\ndisplayName: All Users\n", ldif);
			Assert.Contains("\npurportedSearch: (mailNickname=*)\n", ldif);
		}

		[Fact]
		public void Restore_creates_the_mailbox_of_a_user_who_has_none()
		{
			BackUpAlice();
			RemoveMailbox();
			Session session = Open();

			// SessionError becomes the message xUnit shows if the restore fails.
			Assert.True(session.startRestore(Backup), session.SessionError);

			string alice = Alice(File.ReadAllText(Ldif));
			Assert.Contains("\nhomeMDB: " + HomeMDB + "\n", alice);
			// The recreated mailNickname is expected as Alice, not the removed alias alice.
			Assert.Contains("\nmailNickname: Alice\n", alice);
			Assert.Contains("\nmail: alice@example.com\n", alice);
			Assert.True(File.Exists(Path.Combine(Mailbox, "Inbox", "Welcome.EML")));
			Assert.True(File.Exists(Path.Combine(Mailbox, "Contacts", "Team.EML")));
		}

		[Fact]
		public void Restore_creates_the_mailbox_of_a_user_in_another_domain()
		{
			string carol = Path.Combine(Store, "other.org", "MBX", "carol");
			Folder(Path.Combine(carol, "Inbox"), "");
			Item(Path.Combine(carol, "Inbox", "Hello.EML"), "Subject: Hello\r\n\r\n", "");
			// This user's mail domain differs from the session's domain, and its store folder sits
			// under other.org.
			File.AppendAllText(Ldif, "\ndn: CN=Carol,CN=Users,DC=example,DC=com\nobjectClass: top\nobjectClass: user\nmail: carol@other.org\nhomeMDB: " + HomeMDB + "\n");
			Assert.True(Open().startBackup("MailBoxes", "carol", "", Backup));
			File.WriteAllText(Ldif, File.ReadAllText(Ldif).Replace("mail: carol@other.org\nhomeMDB: " + HomeMDB + "\n", ""));
			Directory.Delete(carol, true);
			Session session = Open();

			Assert.True(session.startRestore(Backup), session.SessionError);

			Assert.Contains("\nmail: carol@other.org\n", File.ReadAllText(Ldif));
			Assert.True(File.Exists(Path.Combine(carol, "Inbox", "Hello.EML")));
		}

		[Fact]
		public void Restore_reports_a_missing_user_and_skips_a_folder_without_metadata()
		{
			BackUpAlice();
			string ldif = File.ReadAllText(Ldif);
			File.WriteAllText(Ldif, ldif.Replace(Alice(ldif), ""));
			Directory.Delete(Mailbox, true);
			Session session = Open();

			// Root has no folder metadata of its own, and restoring from it must return true with
			// no errors recorded.
			Assert.True(session.startRestore(Root));
			Assert.False(session.hasRestoreErrors);

			// With the user's entry gone, no mailbox can be created, so the restore fails, reports
			// errors and leaves no mailbox folder behind.
			Assert.False(session.startRestore(Backup));

			Assert.True(session.hasRestoreErrors);
			Assert.NotEqual("", session.RestoreErrorMessage);
			Assert.Contains("Can't create malbox, because userAlice not exist", session.SessionError);
			Assert.False(Directory.Exists(Mailbox));
		}

		[Fact]
		public void CancelRestore_stops_the_running_restore()
		{
			BackUpAlice();
			RemoveMailbox();
			Session session = Open();
			// Cancelling while nothing runs must be harmless.
			session.cancelRestore();
			Stopwatch watch = Stopwatch.StartNew();

			session.initiateRestore(Backup);
			// Waiting for the Inbox folder ensures the restore has begun creating folders before
			// the cancel arrives.
			WaitWhile(() => !Directory.Exists(Path.Combine(Mailbox, "Inbox")));
			session.cancelRestore();

			Assert.False(session.isRestoreRunning);
			Assert.False(session.isRestoreSuccess);
			// The cancel must take effect within 30 seconds and before Welcome.EML is written
			// back.
			Assert.True(watch.ElapsedMilliseconds < 30000);
			Assert.False(File.Exists(Path.Combine(Mailbox, "Inbox", "Welcome.EML")));
		}
	}
}
