using System;
using System.Collections;

namespace Mosel
{
	/// <summary>
	/// List of types in dynamic link library.
	/// </summary>
	public class XPRMNativeTypes: XPRMIdentifiers
	{
		private XPRMModule dso;

		/// <summary>
		/// Internal constructor used by {@link XPRMModule}.
		/// </summary>
		internal XPRMNativeTypes(XPRMModule dso) : base(dso)
		{
			this.dso = dso;
		}

		internal override void PopulateList(IList lst)
		{
			IntPtr it = IntPtr.Zero;
			string name;
			uint typecode;

			// Same zero-terminated iterator walk as the other module lists; the unsigned type code
			// is cast to int for XPRMNativeType.
			while ((it = DllImports.XPRMgetnextdsotype(dso.Reference, it, out name, out typecode)) != IntPtr.Zero)
				lst.Add(new XPRMNativeType(dso, name, (int) typecode));
			// Keeps the model alive across the native calls above.
			GC.KeepAlive(Model);
		}
	}
}
