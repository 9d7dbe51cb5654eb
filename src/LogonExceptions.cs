using System;
using System.Runtime.Serialization;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace ExchangeBackup
{

	/// <summary>
	/// Represents an exception that is thrown when the user does not have the required permissions to perform backup or restore operations.
	/// </summary>

	[Serializable]
	public class AccessDeniedException : BaseApplicationException
	{
		/// <summary>
		/// Initializes an instance of the <see cref="AccessDeniedException"/> class with default properties.
		/// </summary>
		public AccessDeniedException() : base()
		{
		}

		/// <summary>
		/// Initializes an instance of the <see cref="AccessDeniedException"/> class with its message property set by message.
		/// </summary>
		/// <param name="message">The message describing the error.</param>
		public AccessDeniedException(string message) : base(message)
		{
		}

		/// <summary>
		/// Initializes an instance of the <see cref="AccessDeniedException"/> class with its message property set by message and its inner property set to inner.
		/// </summary>
		/// <param name="message">The message describing the error.</param>
		/// <param name="inner">The exception that is the cause of the current Exception. </param>
		public AccessDeniedException(string message, Exception inner) : base(message, inner)
		{
		}

		/// <summary>
		/// Initializes an instance of the <see cref="AccessDeniedException"/> class with serialized data.
		/// </summary>
		/// <param name="info">The object that holds the serialized object data. </param>
		/// <param name="context">The contextual information about the source or destination.</param>
		protected AccessDeniedException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}



	/// <summary>
	/// Represents an exception that is thrown when a logon to an Exchange mailbox, public folder or Active Directory has failed.
	/// </summary>

	[Serializable]
	public class LogonException : BaseApplicationException
	{
		/// <summary>
		/// Initializes an instance of the <see cref="LogonException"/> class with default properties.
		/// </summary>
		public LogonException() : base()
		{
		}

		/// <summary>
		/// Initializes an instance of the <see cref="LogonException"/> class with its message property set by message.
		/// </summary>
		/// <param name="message">The message describing the error.</param>
		public LogonException(string message) : base(message)
		{
		}

		/// <summary>
		/// Initializes an instance of the <see cref="LogonException"/> class with its message property set by message and its inner property set to inner.
		/// </summary>
		/// <param name="message">The message describing the error.</param>
		/// <param name="inner">The exception that is the cause of the current Exception. </param>
		public LogonException(string message, Exception inner) : base(message, inner)
		{
		}

		/// <summary>
		/// Initializes an instance of the <see cref="LogonException"/> class with serialized data.
		/// </summary>
		/// <param name="info">The object that holds the serialized object data. </param>
		/// <param name="context">The contextual information about the source or destination.</param>
		protected LogonException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
