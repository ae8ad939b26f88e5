using System;

namespace Mosel
{
	/// <summary>
	/// Thrown to indicate that a Mosel API call returned an error.
	/// </summary>
	public class XPRMException: ApplicationException
	{
		/// <summary>
		/// Constructor taking a string.
		/// </summary>
		/// <param name="str">String to be used as an error message.</param>
		internal XPRMException(string str) : base(str){}
		/// <summary>
		/// Constructor taking a string and parameters.
		/// </summary>
		/// <param name="fmt">Format string used in String.Format.</param>
		/// <param name="args">Arguments for format.</param>
		internal XPRMException(string fmt, params object[] args) :
			base(String.Format(fmt, args)) {}
	}
	/// <summary>
	/// An exception that tells you your query for an identifier found nothing.
	/// </summary>
	public class XPRMNotFoundException: XPRMException
	{
		internal XPRMNotFoundException(string str) : base(str){}
		/// <summary>
		/// Formats before calling the base, so the message is formatted only once.
		/// </summary>
		internal XPRMNotFoundException(string fmt, params object[] args) :
			base(String.Format(fmt, args)) {}
	}
	/// <summary>
	/// An exception that tells you a method has returned an untyped object that
	/// you have attempted to use inappropriately.
	/// </summary>
	public class XPRMTypeException: XPRMException
	{
		internal XPRMTypeException(string str) : base(str){}
		/// <summary>
		/// Formats before calling the base, so the message is formatted only once.
		/// </summary>
		internal XPRMTypeException(string fmt, params object[] args) :
			base(String.Format(fmt, args)) {}
	}
	/// <summary>
	/// A compile error.
	/// </summary>
	public class XPRMCompileException: XPRMException
	{
		private XPRMCompileErrorCode errcode;
		private string errmsg;

		/// <summary>
		/// The code and the message are both kept, so callers can branch on the code without
		/// parsing text.
		/// </summary>
		internal XPRMCompileException(XPRMCompileErrorCode code, string msg): base(msg)
		{
			errmsg = msg;
			errcode = code;
		}
		/// <summary>
		/// Get the compile error code.
		/// </summary>
		/// <returns>XPRMCompileErrorCode.</returns>
		public XPRMCompileErrorCode GetErrorCode() { return errcode; }
		/// <summary>
		/// Get the error message.
		/// </summary>
		/// <returns>Compile error message.</returns>
		public string GetMessage() { return errmsg; }
		/// <summary>
		/// Convert error to human-readable form.
		/// </summary>
		/// <returns>Human-readable representation.</returns>
		public override string ToString()
		{
			// Gives "Mosel compiler error: code: message" and does not include a stack trace.
			return "Mosel compiler error: "+errcode+": "+errmsg;
		}
	}
}
