/*
 * Recreates or updates an address-list entry under the session's address-list store from saved
 * Metadata. Init must run first, since every other member reads the session and metadata it
 * stores. DirectoryExist checks the full path, CreateDirectory adds a new container and Restore
 * overwrites the attributes of an existing one; the last two split Href into the entry's own name
 * and its parent path the same way and wrap any failure in RestorerCreateDirectoryException.
 */
using System;

using ADODB;
using CDO;

namespace ExchangeBackup
{
	public class AddressListRestorer : IRestorer
	{
		private Session _session;
		private Metadata _metadata;
		private string _BackupPath;

		public event RestorerItemFailedEventHandler RestoreItemFailed;

		public AddressListRestorer()
		{
		}

		#region IRestorer 成员

		public void Restore(RestoreMode mode)
		{
			string newAL = "";
			string parentAL = "";
			try
			{
				if (_metadata.Href.IndexOf(",")> 0)
				{
					newAL = _metadata.Href.Substring(0, _metadata.Href.IndexOf(","));
					parentAL = _metadata.Href.Substring(_metadata.Href.IndexOf(",") + 1);
					parentAL = "LDAP://" + parentAL + "," + _session.AdressListStorePath.Substring(7);
				}
				else
				{
					newAL = _metadata.Href;
					parentAL = _session.AdressListStorePath;
				}
				System.DirectoryServices.DirectoryEntry eParentAL = new System.DirectoryServices.DirectoryEntry(parentAL, _session.User, _session.Password);
				// Find locates the existing child by its relative name; if it is absent Find
				// throws and the catch wraps the error.
				System.DirectoryServices.DirectoryEntry DE = eParentAL.Children.Find(newAL);
				foreach (MetadataProperty pro in _metadata.Properties)
				{
					switch (pro.Name)
					{
						// Unlike CreateDirectory, systemFlags is not written back here.
						case "displayName":
						case "purportedSearch":
						case "adminDescription":
						case "msExchPurportedSearchUI":
							DE.Properties[pro.Name].Value = pro.Value;
							break;
						default:
							break;
					}
				}
				// Nothing reaches the directory until CommitChanges; the property assignments
				// above only stage values.
				DE.CommitChanges();
				DE.Close();
				eParentAL.Close();
			}
			catch (Exception e)
			{
				throw new RestorerCreateDirectoryException("Failed to create AddressList", _metadata.Href, e);
			}
		}

		/// <summary>
		/// 初始化对象, backupPath是备份文件的路径，metadata是包含数据元数据描述的信息，session是Restorer操作过程中的操作实例Sessiion
		/// </summary>
		/// <param name="backupPath"></param>
		/// <param name="metadata"></param>
		/// <param name="session"></param>
		public void Init(string backupPath, Metadata metadata, Session session)
		{
			_session = session;
			_metadata = metadata;
			_BackupPath = backupPath;
		}

		/// <summary>
		/// 这个通讯册是否已存在, 当前返回false 表示没创建过跟源数据同名的通讯册
		/// </summary>
		/// <returns></returns>
		public bool DirectoryExist()
		{
			// The full path is Href followed by the store path stripped of its seven-character
			// prefix, the same join that FillMetadata in AddressList took apart.
			string path =
				string.Format(
				"LDAP://{0},{1}",
				_metadata.Href,
				_session.AdressListStorePath.Substring(7)
				);
			return System.DirectoryServices.DirectoryEntry.Exists(path);
		}

		/// <summary>
		/// 创建通讯簿目录 (_metadata.Href.IndexOf(",") > 0 表示当前通讯簿不是顶级通讯簿)
		/// </summary>
		public void CreateDirectory()
		{
			//目录不存在则创建
			string newAL = "";
			string parentAL = "";
			try
			{
				if (_metadata.Href.IndexOf(",") > 0)
				{
					newAL = _metadata.Href.Substring(0, _metadata.Href.IndexOf(","));
					parentAL = _metadata.Href.Substring(_metadata.Href.IndexOf(",") + 1);
					parentAL = "LDAP://" + parentAL + "," + _session.AdressListStorePath.Substring(7);
				}
				else
				{
					newAL = _metadata.Href;
					parentAL = _session.AdressListStorePath;
				}
				System.DirectoryServices.DirectoryEntry eParentAL = new System.DirectoryServices.DirectoryEntry(parentAL, _session.User, _session.Password);
				// The child is created with the addressBookContainer schema class, the class
				// AddressLists filters on when enumerating.
				System.DirectoryServices.DirectoryEntry DE = eParentAL.Children.Add(newAL, "addressBookContainer");
				foreach (MetadataProperty pro in _metadata.Properties)
				{
					switch (pro.Name)
					{
						case "displayName":
						case "purportedSearch":
						case "adminDescription":
						case "systemFlags":
						case "msExchPurportedSearchUI":
							DE.Properties[pro.Name].Value = pro.Value;
							break;
						default:
							break;
					}
				}
				DE.CommitChanges();
				DE.Close();
				eParentAL.Close();
			}
			catch(Exception e)
			{
				throw new RestorerCreateDirectoryException("Failed to create AddressList", _metadata.Href, e);
			}
		}

		public Metadata Metadata
		{
			get{return _metadata;}
		}

		#endregion
	}
}
