namespace Mosel
{
	/// <summary>
    /// Class to signal licensing errors.
    /// </summary>
	public class XPRMLicenseException : XPRMException
	{
		private string errmsg;
		private int errcode;

		internal XPRMLicenseException(int licerr, string msg) : base(msg)
		{
			errmsg = msg;
			errcode = licerr;
		}
	
		/// <summary>
        /// Native code of the error response from XPRMlicense(). Returns
        /// <c>0</c> for unspecified licensing errors.
        /// </summary>
		public int MoselErrorCode { get { return errcode; } }

		/// <summary>
        /// Error message provided by XPRMlicense().
        /// </summary>
		public string MoselErrorMessage { get { return errmsg; } }

		/// <summary>
        /// Returns a string with code and message from XPRMlicense().
        /// </summary>
        /// <returns>String containing details on the licensing error.</returns>
		public override string ToString()
		{
			// A code of 0 means an unspecified error, so the code is omitted from the text.
			if (MoselErrorCode != 0)
			{
				return "Licensing error "+ MoselErrorCode +": "+ MoselErrorMessage;
			}
			else
			{
				return "Licensing error: "+ MoselErrorMessage;
			}
		}
	}


	/// <summary>
    /// Wrapper for the command \c XPRMlicense. Can be used to ensure Xpress-MP is licensed
    /// and/or installation independent information of the Xpress-MP license.
    /// </summary>
	public class XPRMLicense
	{
		/// <summary>
        /// License manager dependent message.
        /// </summary>
		public string Message;

		/// <summary>
        /// Optionally, a license number of an OEM license to query.
        /// </summary>
		public int Number;


		internal XPRMLicense(int num, string msg)
		{
			Number = num;
			Message = msg;
			// Calls the native license check in the constructor; the result code it returns is not
			// kept.
			DllImports.XPRMlicense(ref Number, Message);
		}
	
		internal int License()
		{
			int result;
			// The native message is written into a 1024-byte buffer and decoded as UTF-8.
			byte[] buf = new byte[1024];
			result = DllImports.XPRMlicense_getoemmsg(ref Number, buf);
			Message = AsUtf8.fromUtf8(buf);
			return result;
		}
	}
}
