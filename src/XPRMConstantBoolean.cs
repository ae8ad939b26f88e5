using System;

namespace Mosel
{
	/// <summary>
	/// A Mosel boolean constant.
	/// </summary>
	internal class XPRMConstantBoolean: XPRMConstant
	{
		private bool val;

		/// <summary>
		/// Type code 4 is passed up for booleans.
		/// </summary>
		public XPRMConstantBoolean(XPRMObject owner, string n, bool v) :
			base(owner,n,(int)XPRMVarType.BOOL)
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
		/// Get value as a boolean.
		/// </summary>
		/// <returns>Boolean value.</returns>
		/// <exception cref="Mosel.XPRMTypeException">If object type cannot be converted
		/// to boolean.</exception>
		public override bool AsBoolean()
		{
			return val;
		}
		/// <summary>
		/// Convert to human readable form.
		/// </summary>
		/// <returns>Human readable representation.</returns>
		public override string ToString()
		{
			// Yields "True" or "False" with a leading capital.
			return Convert.ToString(val);
		}
	}
}
