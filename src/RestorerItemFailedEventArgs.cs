using System;

namespace ExchangeBackup
{
	/// <summary>
	/// Provides data for the event raised when restore of an item fails.
	/// </summary>
	public class RestorerItemFailedEventArgs : EventArgs 
	{
		private string _itemPath;
		private Exception _ex;
		
		/// <summary>
		/// Both values are stored exactly as passed, and neither one is checked for null.
		/// </summary>
		public RestorerItemFailedEventArgs(string itemPath, Exception ex)
		{
			_itemPath = itemPath;
			_ex = ex;
		}
		public string ItemPath
		{
			get
			{
				return _itemPath;
			}
		}
		public Exception Exception
		{
			get
			{
				return _ex;
			}
		}
	}
}
