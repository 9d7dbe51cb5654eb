namespace ExchangeBackup
{
	/// <summary>
	/// Holds application configuration values.
	/// </summary>
	public class Configuration
	{
		/// <summary>
		/// Private so that the class cannot be instantiated and serves only as a holder for static
		/// values.
		/// </summary>
		private Configuration()
		{
		}

		/// <summary>
		/// Gets the name of the metadata file.
		/// </summary>
		/// <value>The name of the metadata file.</value>
		public static string MetaDataFileName
		{
			get
			{
				return "directory.metadata";
			}
		}
	}
}
