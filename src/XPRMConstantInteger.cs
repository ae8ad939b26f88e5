using System;

namespace Mosel
{
	/// <summary>
	/// A Mosel integer constant.
	/// </summary>
	internal class XPRMConstantInteger: XPRMConstant
	{
		private int val;

		/// <summary>
		/// Type code 1 is passed up for integers.
		/// </summary>
		public XPRMConstantInteger(XPRMObject owner, string n, int v) :
			base(owner,n,(int)XPRMVarType.INT)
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
		/// Get value as an integer.
		/// </summary>
		/// <returns>Integer value.</returns>
		/// <exception cref="Mosel.XPRMTypeException">If object type cannot be converted
		/// to integer.</exception>
		public override int AsInteger()
		{
			return val;
		}
		/// <summary>
		/// Convert to human readable form.
		/// </summary>
		/// <returns>Human readable representation.</returns>
		public override string ToString()
		{
			// Uses the current culture, as Convert.ToString(int) does.
			return Convert.ToString(val);
		}
	}
}
