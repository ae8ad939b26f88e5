using System;
using System.Collections;

namespace Mosel
{
	/// <summary>
	/// List of constants in a dynamic link library.
	/// </summary>
	internal class XPRMConstantsOfModule: XPRMConstants
	{
		private XPRMModule dso;

		/// <summary>
		/// Internal constructor used by {@link XPRMModule}.
		/// </summary>
		internal XPRMConstantsOfModule(XPRMModule dso) : base(dso)
		{
			this.dso = dso;
		}
		internal override void PopulateList(IList lst)
		{
			IntPtr it = IntPtr.Zero;
			string name;
			int type;
			DllImports.XPRMalltypes value;

			// The native iterator starts from IntPtr.Zero and returns the next handle, so a zero
			// result ends the walk; an empty module yields an empty list.
			while ((it = DllImports.XPRMgetnextdsoconst(dso.Reference, it, out name, out type, out value)) != IntPtr.Zero)
				lst.Add(XPRMValue.MakeValue(dso, name, type, value));
			// Keeps the owning model reachable until the native walk is over, so it cannot be
			// finalized while its handles are in use.
			GC.KeepAlive(Model);
		}
	}
}
