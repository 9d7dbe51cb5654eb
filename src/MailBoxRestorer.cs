/*
 * Prepares the target mailbox for a restore by locating and setting up its Active Directory user.
 * Init must be called first, since both lookups read the stored Metadata and Session.
 * DirectoryExist searches by mail address. CreateDirectory finds the user by name, creates the
 * mailbox on the session's HomeMDB, sets its mail address, and then polls until the store folder
 * opens.
 */
using System;
using System.Web.Security;
using Exception=System.Exception;
using LDAP = System.DirectoryServices;
using CDO;
using ADODB;
using System.Threading;
using CDOEXM;
using System.Web.Mail;
namespace ExchangeBackup
{
	/// <summary>
	/// MailBoxRestorer 的摘要说明。
	/// </summary>
	public class MailBoxRestorer : IRestorer
	{
		#region IRestorer 成员
		private Session _session;
		private Metadata _metadata;
		private string _BackupPath;

		public MailBoxRestorer()
		{
		}

		public event RestorerItemFailedEventHandler RestoreItemFailed;

		public void Restore(RestoreMode mode)
		{
		}

		public void Init(string backupPath, Metadata metadata, Session session)
		{
			this._session = session;
			this._metadata = metadata;
			this._BackupPath = backupPath;
		}

		public bool DirectoryExist()
		{
			LDAP.DirectorySearcher dirSearc = new LDAP.DirectorySearcher();
			dirSearc.SearchRoot = this._session.ActiveDirectoryObject;
			string mail = this._metadata.Href;
			// A href without "@" is treated as a local name and completed with the session domain.
			if (mail.IndexOf("@")<0)
			{
				mail = mail + "@" + this._session.Domain;
			}
			dirSearc.Filter = string.Format("(&(objectClass=user)(mail={0}))", EscapeLdapFilterValue(mail));
			LDAP.SearchResult searchResult = dirSearc.FindOne();
			if (null != searchResult)
				return true;
			return false;
		}

		public void CreateDirectory()
		{
			LDAP.DirectorySearcher dirSearc = new LDAP.DirectorySearcher();
			dirSearc.SearchRoot = this._session.ActiveDirectoryObject;

			dirSearc.Filter = string.Format("(&(objectClass=user)(name={0}))", EscapeLdapFilterValue(this._metadata.GetProperty("name")));
			LDAP.SearchResult searchResult = dirSearc.FindOne();
			if (null == searchResult)
			{
				throw new RestorerCreateDirectoryException("Can't create malbox, because user" + this._metadata.GetProperty("name") + " not exist", "MailBox");
			}
			LDAP.DirectoryEntry user = searchResult.GetDirectoryEntry();

			CDOEXM.IMailboxStore mbs = (CDOEXM.IMailboxStore)user.NativeObject;
			mbs.CreateMailbox(this._session.HomeMDB);
			string user_name;
			string domain;
			string store_path;

			// With "user@domain" the store path is built from both parts; otherwise the session's
			// mailbox store path plus the href is used.
			if (this._metadata.Href.IndexOf("@")>0)
			{
				user_name = this._metadata.Href.Substring(0, this._metadata.Href.IndexOf("@"));
				domain = this._metadata.Href.Substring(this._metadata.Href.IndexOf("@") + 1);
				store_path = string.Format("file://./backofficestorage/{0}/MBX/{1}/",domain,user_name);
			}
			else
			{
				user_name = this._metadata.Href;
				domain = this._session.Domain;
				store_path = this._session.MailBoxStorePath + "/" + this._metadata.Href + "/";
			}
			user.Properties["mail"].Value = user_name + "@" + domain;
			user.CommitChanges();

			user_name = user.Properties["mailnickname"].Value.ToString();
			string mail = user.Properties["mail"].Value.ToString();
			user.Close();

			// Sending a test message through the local SMTP service, authenticated with the
			// session credentials, is what the wait loop relies on before the store folder becomes
			// openable.
			SmtpMail.SmtpServer = System.Environment.MachineName;
			MailMessage message = new MailMessage();
			message.From = this._session.User + "@" + this._session.Domain;
			message.To = mail;
			message.Subject = "test message";
			message.Fields.Add("http://schemas.microsoft.com/cdo/configuration/smtpauthenticate", "1");
			message.Fields.Add("http://schemas.microsoft.com/cdo/configuration/sendusername", this._session.User);
			message.Fields.Add("http://schemas.microsoft.com/cdo/configuration/sendpassword", this._session.Password);

			bool isFind = false;
			// tryTime is decremented before the check, so the loop gives up after the seventh
			// failure. Each attempt sends a message and sleeps 30 seconds, which is about three
			// and a half minutes in total.
			int tryTime = 6;
			while (!isFind)
			{
				CDO.IFolder folder = new CDO.FolderClass();
				try
				{
					SmtpMail.Send(message);
					Thread.Sleep(30000);
					folder.DataSource.Open(store_path, null, ADODB.ConnectModeEnum.adModeRead, ADODB.RecordCreateOptionsEnum.adFailIfNotExists,
						ADODB.RecordOpenOptionsEnum.adOpenSource, this._session.User, this._session.Password);
					isFind = true;
				}
				catch (Exception ex)
				{
					if ((--tryTime) < 0)
					{
						throw new RestorerCreateDirectoryException("Failed to create mailbox.Timeout", "mailboxPath", ex);
					}
				}
				finally
				{
					System.Runtime.InteropServices.Marshal.ReleaseComObject(folder);
				}
			}
		}
		#endregion
		public Metadata Metadata
		{
			get { return this._metadata; }
		}

		/// <summary>
		/// Backslash is replaced first so the backslashes added by the later replacements are not
		/// escaped again; "a*b" becomes "a\2ab". Null is returned unchanged.
		/// </summary>
		private static string EscapeLdapFilterValue(string value)
		{
			if (value == null)
				return value;
			return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
		}
	}
}
