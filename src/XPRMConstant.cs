using System;

namespace Mosel
{
	/// <summary>
	/// A Mosel constant.
	/// </summary>
	/// <remarks>
	/// This is an abstract class - concrete classes in this namespace are
	/// specialized versions to simplify value retrieval.</remarks>
	public abstract class XPRMConstant : XPRMValue, XPRMIdentifier
	{
		private string name;

		/// <summary>
		/// The type code is passed to XPRMValue; each subclass fixes it (1 integer, 2 real, 3
		/// string, 4 boolean).
		/// </summary>
		internal XPRMConstant(XPRMObject owner, string name, int type) :
			base(owner, type)
		{
			this.name = name;
		}
		/// <summary>
		/// Get the name of the constant.
		/// </summary>
		/// <returns>Name of constant.</returns>
		public string Name { get { return name; } }
		/// <summary>
		/// Convert to human readable form.
		/// </summary>
		/// <returns>Human readable representation.</returns>
		public override string ToString()
		{
			// Gives "name=value", with the value from the subclass ToString, for example "N=10".
			return Name+"="+base.ToString();
		}
		/// <summary>
		/// Get the value of a constant.
		/// </summary>
		/// <returns>The <code><b>value</b></code> property of the object.</returns>
		public XPRMValue Value { get { return this; } }
	}
}
