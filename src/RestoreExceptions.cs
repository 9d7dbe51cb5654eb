using System;
using System.Runtime.Serialization;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace ExchangeBackup
{
	/// <summary>
	/// Represents an exception that is thrown when it is impossible to create a folder in Exchange Store while restoring.
	/// </summary>
	public class RestorerCreateDirectoryException : BaseApplicationException
	{
		/// <summary>
		/// Starts empty, so ItemPath is an empty string, not null, after the parameterless or
		/// serialization constructor.
		/// </summary>
		private string _itemPath = "";
		/// <summary>
		/// Initializes an instance of the <see cref="RestorerCreateDirectoryException"/> class with default properties.
		/// </summary>
		public RestorerCreateDirectoryException() : base()
		{
		}

		/// <summary>
		/// Initializes an instance of the <see cref="RestorerCreateDirectoryException"/> class with its message property set by message and item path.
		/// </summary>
		/// <param name="message">The message describing the error.</param>
		/// <param name="itemPath">The path of item that cannot be created</param>
		public RestorerCreateDirectoryException(string message, string itemPath) : base(message)
		{
			// Stored as given with no check. Passing null makes ItemPath return null.
			_itemPath = itemPath;
		}

		/// <summary>
		/// Initializes an instance of the <see cref="RestorerCreateDirectoryException"/> class with its message property set by message, 
		/// path of item being restored and its inner property set to inner.
		/// </summary>
		/// <param name="message">The message describing the error.</param>
		/// <param name="inner">The exception that is the cause of the current Exception. </param>
		/// <param name="itemPath">The path of item that cannot be created</param>
		public RestorerCreateDirectoryException(string message, string itemPath, Exception inner) : base(message, inner)
		{
			// The path argument precedes the inner exception, mirroring the order of the operation
			// exception constructors.
			_itemPath = itemPath;
		}

		/// <summary>
		/// Initializes an instance of the <see cref="RestorerCreateDirectoryException"/> class with serialized data.
		/// </summary>
		/// <param name="info">The object that holds the serialized object data. </param>
		/// <param name="context">The contextual information about the source or destination.</param>
		protected RestorerCreateDirectoryException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		/// <summary>
		/// Gets the path of one of the items that failed to be restored.
		/// </summary>
		/// <value>The path of the item specified during the exception creation.</value>
		public string ItemPath
		{
			get
			{
				return _itemPath;
			}
		}
	}






	/// <summary>
	/// Represents an exception that is thrown when a restore operation cannot be completed.
	/// </summary>
	public class RestoreOperationException : BaseApplicationException
	{
		/// <summary>
		/// Same empty-string default as RestorerCreateDirectoryException. Only the constructors
		/// that take a path change it.
		/// </summary>
		private string _itemPath = "";

		/// <summary>
		/// Initializes an instance of the <see cref="RestoreOperationException"/> class with default properties.
		/// </summary>
		public RestoreOperationException() : base()
		{
		}

		/// <summary>
		/// Initializes an instance of the <see cref="RestoreOperationException"/> class with its message property set by message, 
		/// and path to directory being restored.
		/// </summary>
		/// <param name="message">The message describing the error.</param>
		/// <param name="itemPath">The path of failed item</param>
		public RestoreOperationException(string message, string itemPath) : base(message)
		{
			// Kept exactly as passed. The field holds a single path, so only one failed item is
			// reported per exception.
			_itemPath = itemPath;
		}

		/// <summary>
		/// Initializes an instance of the <see cref="RestoreOperationException"/> class with its message property set by message and
		/// its inner property set to inner and path to directory being restored.
		/// </summary>
		/// <param name="message">The message describing the error.</param>
		/// <param name="inner">The exception that is the cause of the current Exception. </param>
		/// <param name="itemPath">The path of failed item</param>
		public RestoreOperationException(string message, string itemPath, Exception inner) : base(message, inner)
		{
			// Same rule as the two-argument constructor, with the inner exception passed last.
			_itemPath = itemPath;
		}

		/// <summary>
		/// Initializes an instance of the <see cref="RestoreOperationException"/> class with serialized data.
		/// </summary>
		/// <param name="info">The object that holds the serialized object data. </param>
		/// <param name="context">The contextual information about the source or destination.</param>
		protected RestoreOperationException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}


		/// <summary>
		/// Gets the path of one of the items that failed to be restored.
		/// </summary>
		/// <value>The path of the item specified during the exception creation.</value>
		public string ItemPath
		{
			get
			{
				return _itemPath;
			}
		}
	}
}
