/*
 * Drives the ExchangeBackup Session from the command line. It opens a session with the first four
 * arguments and prints the top-level nodes of three trees. It then backs one mailbox up into the
 * folder named by the fifth argument, restores it from there and lists the mailbox again. The exit
 * code is 2 for too few arguments, 0 when both backup and restore return true, and 1 otherwise.
 */
using System;
using ExchangeBackup;

namespace Example
{
	/// <summary>
	/// Does a front end's part: logs on, browses, backs one mailbox up and restores it.
	/// Example server domain user password backupFolder [mailbox]
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length < 5)
			{
				Console.WriteLine("usage: Example server domain user password backupFolder [mailbox]");
				return 2;
			}
			Session session = new Session();
			session.Open(args[0], args[1], args[2], args[3]);
			Console.WriteLine("Opened: " + session.IsOpened + ", HomeMDB: " + session.HomeMDB);

			foreach (string type in new string[] { "MailBoxes", "Public Folders", "Address Lists" })
			{
				Console.WriteLine(type + ": " + string.Join(", ", session.GetNodes(type, "")));
			}

			// Without a sixth argument the first mailbox listed is taken, so an empty mailbox list
			// makes this indexing throw.
			string node = args.Length > 5 ? args[5] : session.GetNodes("MailBoxes", "")[0];
			Console.WriteLine(node + ": " + string.Join(", ", session.GetNodes("MailBoxes", node)));

			bool backedUp = session.startBackup("MailBoxes", node, "", args[4]);
			Console.WriteLine("Backup of " + node + " into " + args[4] + ": " + backedUp + (session.hasBackupErrors ? ", errors: " + session.BackupErrorMessage : ""));

			bool restored = session.startRestore(args[4]);
			Console.WriteLine("Restore from " + args[4] + ": " + restored + (session.hasRestoreErrors ? ", errors: " + session.RestoreErrorMessage : ""));
			Console.WriteLine(node + " now: " + string.Join(", ", session.GetNodes("MailBoxes", node)));
			Console.WriteLine("SessionError: " + session.SessionError);
			return backedUp && restored ? 0 : 1;
		}
	}
}
