using System;

namespace Mosel
{
	/// <summary>
	/// Callback initialization context.
	/// </summary>
	public class XPRMInitializeContext
	{
		private IntPtr cbinit;

		internal XPRMInitializeContext(IntPtr cbinit)
		{
			this.cbinit = cbinit;
		}
		/// <summary>
		/// Queue bool for sending to Mosel.
		/// </summary>
		public void Send(bool b)
		{
			Send(b, false);
		}

		/// <summary>
		/// Queue bool for sending to Mosel, optionally flush.
		/// </summary>
		public void Send(bool b, bool flush)
		{
			// Sends booleans as the integers 1 and 0.
			Send(b ? 1 : 0, flush);
		}
        
		/// <summary>
		/// Queue a real to be sent to Mosel.
		/// </summary>
		public void Send(double r)
		{
			Send(r, false);
		}

		/// <summary>
		/// Queue a real to be sent to Mosel, optionally flush.
		/// </summary>
		public void Send(double r, bool flush)
		{
			// Only -1 counts as an error; any other return is taken as success.
			if (DllImports.XPRMcb_sendreal(cbinit, r, flush ? 1 : 0) == -1)
				throw new XPRMException("Error returned by XPRMcb_sendreal");
		}
	   
		/// <summary>
		/// Queue an integer to be sent to Mosel.
		/// </summary>
		public void Send(int i)
		{
			Send(i, false);
		}

		/// <summary>
		/// Queue an integer to be sent to Mosel, optionally flush.
		/// </summary>
		public void Send(int i, bool flush)
		{
			if (DllImports.XPRMcb_sendint(cbinit, i, flush ? 1 : 0) == -1)
				throw new XPRMException("Error returned by XPRMcb_sendint");
		}

		/// <summary>
		/// Queue a string to be sent to Mosel.
		/// </summary>
		public void Send(string s)
		{
			Send(s, false);
		}

		/// <summary>
		/// Queue a string to be sent to Mosel, optionally flush.
		/// </summary>
		public void Send(string s, bool flush)
		{
			// A length of -1 leaves the runtime to take the length from the string.
			if (DllImports.XPRMcb_sendstring(cbinit, s, -1, flush ? 1 : 0) == -1)
				throw new XPRMException("Error returned by XPRMcb_sendstring");
		}

		/// <summary>
		/// Queue initialization control to be sent to Mosel.
		/// </summary>
		public void Send(XPRMInitializeControl c)
		{
			Send(c, false);
		}

		/// <summary>
		/// Queue initialization control to be sent to Mosel.
		/// </summary>
		public void Send(XPRMInitializeControl c, bool flush)
		{
			// The control value is narrowed to a byte.
			if (DllImports.XPRMcb_sendctrl(cbinit, (byte) c, flush ? 1 : 0) == -1)
				throw new XPRMException("Error returned by XPRMcb_sendctrl");
		}
	}
}
