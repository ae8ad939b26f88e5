using System;

namespace Mosel
{
	/// <summary>
	/// A Mosel string constant.
	/// </summary>
	internal class XPRMConstantString: XPRMConstant
	{
		private string val;

		/// <summary>
		/// Type code 3 is passed up for strings.
		/// </summary>
		public XPRMConstantString(XPRMObject owner, string n, string v) :
			base(owner,n,(int)XPRMVarType.STRING)
		{
			val = v;
		}
		/// <summary>
		/// Is this constant initialised?
		/// </summary>
		/// <returns>
		/// <code>false</code> if the module has not yet been initialized,
		/// <code>true</code> otherwise.</returns>
		public override bool IsInitialised { get { return true; } }
		/// <summary>
		/// Get value as a string.
		/// </summary>
		/// <returns>String value.</returns>
		/// <exception cref="Mosel.XPRMTypeException">If object type cannot be converted
		/// to string.</exception>
		public override string AsString()
		{
			return val;
		}
		/// <summary>
		/// Convert to human readable form.
		/// </summary>
		/// <returns>Human readable representation.</returns>
		public override string ToString()
		{
			// Returns only the value, without the "name=" prefix of the base class; a null value
			// gives null.
			return val;
		}
	}
}
