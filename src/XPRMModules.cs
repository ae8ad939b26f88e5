using System;
using System.Collections;

namespace Mosel
{
	/// <summary>
	/// An object representing a collection of Mosel Run-time Modules.
	/// </summary>
	/// <remarks>
	/// This list is only updated when the <code><b>xprm</b></code> object is
	/// refreshed.</remarks>
	public class XPRMModules : XPRMNamedObjectsList
	{
		internal XPRMModules(XPRMObject owner) : base(owner)
		{
		}
		/// <summary>
		/// Get the <I>i</I>th element in the collection.
		/// </summary>
		/// <param name="i">Index of element.</param>
		/// <returns>Element at index <I>i</I>.</returns>
		public XPRMModule this[int i]
		{
			get
			{
				return (XPRMModule) base[i];
			}
		}
		/// <summary>
		/// Get the module with the specified name in the collection.
		/// </summary>
		/// <param name="name">Module name.</param>
		/// <returns>Module <I>name</I> in the list.</returns>
		/// <exception cref="Mosel.XPRMNotFoundException">No module called <I>name</I> in the collection.</exception>
		public virtual XPRMModule this[string name]
		{
			get
			{
				// Name lookup goes to the XPRM object, not to this cached list, so it can find
				// modules loaded since the list was filled.
				return XPRM.GetXPRM(Owner).FindModule(name);
			}
		}

		/// <summary>
		/// Each non-zero iterator value is itself the module handle that is stored in XPRMModule.
		/// </summary>
		internal override void PopulateList(IList lst)
		{
			IntPtr it = IntPtr.Zero;

			while ((it = DllImports.XPRMgetnextdso(it)) != IntPtr.Zero)
				lst.Add(new XPRMModule(it, Owner));
			GC.KeepAlive(Model);
		}
	}
}
