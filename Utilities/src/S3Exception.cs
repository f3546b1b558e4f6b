/*
 * Exception type for storage failures that can hold a short summary beside its message.
 * ToString(bool) sets a flag for the length of one ToString call, and the overridden Message reads
 * that flag. The standard exception text therefore shows either the summary or the full message.
 */
using System;
using System.Runtime.Serialization;

namespace Utilities
{
	/// <summary>
	/// A S3 Exception object.
	/// </summary>
	public class S3Exception : Exception
	{
		/// <summary>
		/// True only during a ToString(bool) call with summaryOnly set; while it is true, Message
		/// returns the summary.
		/// </summary>
		private bool useSummary;
		/// <summary>
		/// Stays empty unless the message-and-summary constructor is used, so with any other
		/// constructor a summary-only string has an empty message part.
		/// </summary>
		private string summary = string.Empty;

		/// <summary>
		/// Initializes an instance of a <see cref="Utilities.S3Exception" /> class.
		/// </summary>
		public S3Exception()
		{}

		/// <summary>
		/// Initializes an instance of a <see cref="Utilities.S3Exception" /> class.
		/// </summary>
		/// <param name="message">
		/// The message that describes the error.
		/// </param>
		public S3Exception(string message)
			: base(message)
		{}

		/// <summary>
		/// Initializes an instance of a <see cref="Utilities.S3Exception" /> class.
		/// </summary>
		/// <param name="message">
		/// The message that describes the error.
		/// </param>
		/// <param name="summary">
		/// A short description of the error.
		/// </param>
		public S3Exception(string message, string summary)
			: base(message)
		{
			this.summary = summary;
		}

		/// <summary>
		/// Initializes an instance of a <see cref="Utilities.S3Exception" /> class.
		/// </summary>
		/// <param name="message">
		/// The message that describes the error.
		/// </param>
		/// <param name="innerException">
		/// The exception that is the cause of the current exception.
		/// </param>
		/// <remarks>
		/// An <b>S3Exception</b> is thrown as a result of an error with
		/// the Amazon S3 service.
		/// </remarks>
		public S3Exception(string message, Exception innerException)
			: base(message, innerException)
		{}

		/// <summary>
		/// Initializes an instance of a <see cref="Utilities.S3Exception" /> class.
		/// </summary>
		/// <param name="info">
		/// The data for serializing or deserializing the object.
		/// </param>
		/// <param name="context">
		/// A context for the serialization.
		/// </param>
		public S3Exception(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{}

		/// <summary>
		/// Gets the error message for this exception.
		/// </summary>
		public override string Message
		{
			// Exception.ToString reads the virtual Message property, so the choice made here
			// carries into the formatted text.
			get
			{
				string theMessage = null;

				if (useSummary)
				{
					theMessage = summary;
				}
				else
				{
					theMessage = base.Message;
				}				

				return theMessage;
			}
		}

		/// <summary>
		/// Gets the error message and summary.
		/// </summary>
		/// <param name="summaryOnly">
		/// True to return a short summary of the message or false to
		/// return the summary and message.
		/// </param>
		/// <returns>
		/// The message will return only a short summary, if set to true.
		/// Otherwiser, the message will include the message and the summary.
		/// </returns>
		public string ToString(bool summaryOnly)
		{
			// The flag is reset right after formatting, so later reads of Message return the full
			// message again; with summaryOnly false the result is the ordinary ToString text,
			// without the summary.
			this.useSummary = summaryOnly;
			string theMessage = this.ToString();
			this.useSummary = false;

			return theMessage;
		}
	}
}
