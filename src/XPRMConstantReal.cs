using System;

namespace Mosel
{
	/// <summary>
	/// A Mosel real constant.
	/// </summary>
	internal class XPRMConstantReal: XPRMConstant
	{
		private double val;

		/// <summary>
		/// Type code 2 is passed up for reals.
		/// </summary>
		public XPRMConstantReal(XPRMObject owner, string n, double v) :
			base(owner,n,(int)XPRMVarType.REAL)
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
		/// Get value as a real.
		/// </summary>
		/// <returns>Real value.</returns>
		/// <exception cref="Mosel.XPRMTypeException">If object type cannot be converted
		/// to real.</exception>
		public override double AsReal()
		{
			return val;
		}
		/// <summary>
		/// Convert to human readable form.
		/// </summary>
		/// <returns>Human readable representation.</returns>
		public override string ToString()
		{
			// Uses the current culture, so the decimal separator can be a comma, e.g. "1,5".
			return Convert.ToString(val);
		}
	}
}
