/*
 * Lists the address-list containers directly below a directory path as AddressList objects. Each
 * call to GetEnumerator rebinds to the path and rebuilds the list, so an enumeration reflects the
 * directory at that moment.
 */
using System.DirectoryServices;
using System.Collections;

using ADODB;
using CDO;

namespace ExchangeBackup
{
	public class AddressLists : IDirectories
	{
		private ArrayList _items;
		private string _path;
		private Session _session;
		private IDirectory _parent;

		public AddressLists(string path, Session session, IDirectory parent)
		{
			_path = path;
			_session = session;
			_parent = parent;
		}

		#region IDirectories 成员

		public IDirectory this[string path]
		{
			get
			{
				return null;
			}
		}

		public IDirectory Parent
		{
			get{return _parent;}
		}

		#endregion

		#region IEnumerable 成员

		public IEnumerator GetEnumerator()
		{
			FillFolders();
			return _items.GetEnumerator();
		}

		#endregion

		private void FillFolders()
		{
			_items = new ArrayList();
			DirectoryEntry ad = new DirectoryEntry(_path, _session.User, _session.Password, AuthenticationTypes.Secure);
			try
			{
				foreach (DirectoryEntry d in ad.Children)
				{
					// Children of any other schema class are skipped; each child binding is closed
					// whether used or not, and only its path is kept.
					if ("addressBookContainer" == d.SchemaClassName)
					{
						_items.Add(new AddressList(d.Path, _session, _parent));
					}
					d.Close();
				}
			}
			finally
			{
				ad.Close();
			}
		}

	}
}
