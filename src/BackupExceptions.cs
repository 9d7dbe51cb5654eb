using System;
using System.Runtime.Serialization;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace ExchangeBackup
{

	/// <summary>
	/// Represents an exception that is thrown during a backup.
	/// </summary>
	public class BackupException : BaseApplicationException
	{
		/// <summary>
		/// Initializes an instance of the <see cref="BackupException"/> class with default properties.
		/// </summary>
		public BackupException() : base()
		{
		}

		/// <summary>
		/// Initializes an instance of the <see cref="BackupException"/> class with its message property set by message.
		/// </summary>
		/// <param name="message">The message describing the error.</param>
		public BackupException(string message) : base(message)
		{
		}

		/// <summary>
		/// Initializes an instance of the <see cref="BackupException"/> class with its message property set by message and its inner property set to inner.
		/// </summary>
		/// <param name="message">The message describing the error.</param>
		/// <param name="inner">The exception that is the cause of the current Exception. </param>
		public BackupException(string message, Exception inner) : base(message, inner)
		{
		}

		/// <summary>
		/// Initializes an instance of the <see cref="BackupException"/> class with serialized data.
		/// </summary>
		/// <param name="info">The object that holds the serialized object data. </param>
		/// <param name="context">The contextual information about the source or destination.</param>
		protected BackupException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}



	/// <summary>
	/// Represents an exception that is thrown when a backup operation cannot be completed.
	/// </summary>
	public class BackupOperationException : BaseApplicationException
	{
		/// <summary>
		/// Starts as an empty string, so the parameterless and serialization constructors leave
		/// ItemPath empty rather than null. Field initializers run for every constructor, including
		/// the serialization one.
		/// </summary>
		private string _itemPath = "";

		/// <summary>
		/// Initializes an instance of the <see cref="BackupOperationException"/> class with default properties.
		/// </summary>
		public BackupOperationException() : base()
		{
		}

		/// <summary>
		/// Initializes an instance of the <see cref="BackupOperationException"/> class with its message property set by message, 
		/// and path to directory being backed up.
		/// </summary>
		/// <param name="message">The message describing the error.</param>
		/// <param name="itemPath">The path of failed item</param>
		public BackupOperationException(string message, string itemPath) : base(message)
		{
			// The path is stored exactly as passed, with no check. A null argument replaces the
			// empty default, so ItemPath can then return null.
			_itemPath = itemPath;
		}

		/// <summary>
		/// Initializes an instance of the <see cref="BackupOperationException"/> class with its message property set by message and
		/// its inner property set to inner and path to directory being backed up.
		/// </summary>
		/// <param name="message">The message describing the error.</param>
		/// <param name="inner">The exception that is the cause of the current Exception. </param>
		/// <param name="itemPath">The path of failed item</param>
		public BackupOperationException(string message, string itemPath, Exception inner) : base(message, inner)
		{
			// The same storage rule applies as in the two-argument constructor. The path parameter
			// comes before the inner exception here, so positional callers must keep that order.
			_itemPath = itemPath;
		}

		/// <summary>
		/// Initializes an instance of the <see cref="BackupOperationException"/> class with serialized data.
		/// </summary>
		/// <param name="info">The object that holds the serialized object data. </param>
		/// <param name="context">The contextual information about the source or destination.</param>
		protected BackupOperationException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}


		/// <summary>
		/// Gets the path of one of the items that failed to be backed up.
		/// </summary>
		/// <value>The path of the item specified during the exception creation.</value>
		public string ItemPath
		{
			// Read-only: the path can only be set through a constructor and stays the one given
			// when the exception was created.
			get
			{
				return _itemPath;
			}
		}
	}



	/// <summary>
	/// Represents an exception that is thrown on attempt to open a directory.
	/// </summary>
	public class DirectoryOpenException : BaseApplicationException
	{
		Session _session;
		/// <summary>
		/// Empty until a constructor that takes a directory path runs. The parameterless and
		/// serialization constructors keep it as an empty string.
		/// </summary>
		private string _directoryPath = "";

		/// <summary>
		/// Initializes an instance of the <see cref="DirectoryOpenException"/> class with default properties.
		/// </summary>
		public DirectoryOpenException() : base()
		{
		}

		/// <summary>
		/// Initializes an instance of the <see cref="DirectoryOpenException"/> class with its message property set by message and directoryPath.
		/// </summary>
		/// <param name="message">The message describing the error.</param>
		/// <param name="directoryPath">The path of directory being opened</param>
		public DirectoryOpenException(string message, string directoryPath) : base(message)
		{
			// Stored without validation, so null or an empty string passes through to
			// DirectoryPath unchanged.
			_directoryPath = directoryPath;
		}

		/// <summary>
		/// Initializes an instance of the <see cref="DirectoryOpenException"/> class with its message property set by message, 
		/// directoryPath and its inner property set to inner.
		/// </summary>
		/// <param name="message">The message describing the error.</param>
		/// <param name="inner">The exception that is the cause of the current Exception. </param>
		/// <param name="directoryPath">The path of directory being opened</param>
		public DirectoryOpenException(string message, string directoryPath, Exception inner) : base(message, inner)
		{
			// The directory path precedes the inner exception, matching the order used by the
			// other path-carrying exceptions in this file.
			_directoryPath = directoryPath;
		}

		/// <summary>
		/// Initializes an instance of the <see cref="DirectoryOpenException"/> class with serialized data.
		/// </summary>
		/// <param name="info">The object that holds the serialized object data. </param>
		/// <param name="context">The contextual information about the source or destination.</param>
		protected DirectoryOpenException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		/// <summary>
		/// Gets the path of directory that is being opened.
		/// </summary>
		/// <value>The path of directory.</value>
		public string DirectoryPath
		{
			get
			{
				return _directoryPath;
			}
		}


		/// <summary>
		/// Gets the session.
		/// </summary>
		/// <value>The session.</value>
		public Session Session
		{
			get
			{
				return _session;
			}
		}
	}




	/// <summary>
	/// Represents an exception that is thrown when a mailbox or public folder is not opened before use.
	/// </summary>
	public class DirectoryNotOpenException : BaseApplicationException
	{
		/// <summary>
		/// Same default as in DirectoryOpenException: an empty string unless a constructor that
		/// takes a path supplies one.
		/// </summary>
		private string _directoryPath = "";

		/// <summary>
		/// Initializes an instance of the <see cref="DirectoryNotOpenException"/> class with default properties.
		/// </summary>
		public DirectoryNotOpenException() : base()
		{
		}

		/// <summary>
		/// Initializes an instance of the <see cref="DirectoryNotOpenException"/> class with its message property set by message and directoryPath.
		/// </summary>
		/// <param name="message">The message describing the error.</param>
		/// <param name="directoryPath">The path of directory being opened</param>
		public DirectoryNotOpenException(string message, string directoryPath) : base(message)
		{
			// Stored as given, so DirectoryPath reports whatever path the caller used, null
			// included.
			_directoryPath = directoryPath;
		}

		/// <summary>
		/// Initializes an instance of the <see cref="DirectoryNotOpenException"/> class with its message property set by message, 
		/// directoryPath and its inner property set to inner.
		/// </summary>
		/// <param name="message">The message describing the error.</param>
		/// <param name="inner">The exception that is the cause of the current Exception. </param>
		/// <param name="directoryPath">The path of directory being opened</param>
		public DirectoryNotOpenException(string message, string directoryPath, Exception inner) : base(message, inner)
		{
			_directoryPath = directoryPath;
		}

		/// <summary>
		/// Initializes an instance of the <see cref="DirectoryNotOpenException"/> class with serialized data.
		/// </summary>
		/// <param name="info">The object that holds the serialized object data. </param>
		/// <param name="context">The contextual information about the source or destination.</param>
		protected DirectoryNotOpenException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		/// <summary>
		/// Gets the path of directory that is being opened.
		/// </summary>
		/// <value>The path of directory.</value>
		public string DirectoryPath
		{
			get
			{
				return _directoryPath;
			}
		}
	}
}
