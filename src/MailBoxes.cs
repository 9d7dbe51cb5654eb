using System;
using System.Collections;

namespace ExchangeBackup
{
	/// <summary>
	/// Collection of the mailboxes found in Active Directory.
	/// </summary>
	public class MailBoxes : IDirectories
	{
		private ArrayList _items;
		private string _path;
		private Session _session;
		private IDirectory _parent;
		

		public MailBoxes(Session session)
		{
			_session = session;
		}
		
		#region IOpenedDirectories Members


		/// <summary>
		/// Gets the opened directory by specific path.
		/// </summary>
		/// <param name="path">Path of directory to get.</param>
		/// <value>The opened directory.</value>
		public IDirectory this[string path]
		{
			get
			{
				return null;
			}
		}

		/// <summary>
		/// Gets the parent directory.
		/// </summary>
		/// <value>The parent directory.</value>
		public IDirectory Parent
		{
			get
			{
				return null;
			}
		}

		#endregion

		#region IEnumerable Members

		/// <summary>
		/// Returns an enumerator that iterates through a collection.
		/// </summary>
		/// <returns>An <see cref="IDirectory"/> object that can be used to iterate through the collection.</returns>
		public IEnumerator GetEnumerator()
		{
			// The list is rebuilt from Active Directory on every enumeration, so each foreach
			// issues a new search.
			FillMailBoxes();
			return _items.GetEnumerator();
		}

		#endregion


		private void FillMailBoxes()
		{

			_items = new ArrayList();
			ArrayList arrBoxList = new ArrayList();

			System.DirectoryServices.DirectoryEntry dirEntry = _session.ActiveDirectoryObject;
			System.DirectoryServices.DirectorySearcher dirSearch = new System.DirectoryServices.DirectorySearcher();
			dirSearch.SearchRoot =  dirEntry;
      
			// This matches user objects that have any homeMDB value, so only users with a mailbox
			// store are returned.
			dirSearch.Filter = "(&(objectClass=user)(homeMDB=*))";
			
			System.DirectoryServices.SearchResultCollection results = dirSearch.FindAll();
			string  strOUPath;
      
			try
			{
				foreach(System.DirectoryServices.SearchResult result in results)
				{
					// A user without a mail attribute yields an empty string, which is passed to
					// MailBox unchanged.
					strOUPath = GetProperty(result, "mail");
					_items.Add(new MailBox(strOUPath, _session, null));
				}
			}
			finally
			{
				results.Dispose();
				dirSearch.Dispose();
			}
		}

		/// <summary>
		/// Only the first value of a multi-valued attribute is returned. An absent attribute gives
		/// an empty string.
		/// </summary>
		private static string GetProperty(System.DirectoryServices.SearchResult searchResult, string PropertyName) 
		{     
			if (searchResult.Properties.Contains(PropertyName))
			{
				return searchResult.Properties[PropertyName][0].ToString();
			} 
			else 
			{
				return string.Empty;
			}
		}
	}
}
