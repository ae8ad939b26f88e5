using System;
using System.Collections;

namespace Mosel
{
	/// <summary>
	/// Base class for procedure lists.
	/// </summary>
	public abstract class XPRMProcedures : XPRMIdentifiers
	{
		internal XPRMProcedures(XPRMObject owner) : base(owner)
		{
		}

		/// <summary>
		/// Get the <I>i</I>th element in the collection.
		/// </summary>
		/// <param name="i">Index of element.</param>
		/// <returns>Element at index <I>i</I>.</returns>
		/// <remarks>This is a COBall collection so <I>i</I> is the index of the <b>item</b> in the collection, not the code.</remarks>
		public virtual XPRMProcedure this[int i]
		{
			get
			{
				return (XPRMProcedure) base[i];
			}
		}

		/// <summary>
		/// Get the element with the specified name in the collection.
		/// </summary>
		/// <param name="name">Item name (case insensitive).</param>
		/// <returns>Procedure <I>name</I> in the collection.</returns>
		/// <exception cref="Mosel.XPRMNotFoundException">No element called <I>name</I> in the collection.</exception>
		public virtual XPRMProcedure this[string name]
		{
			get
			{
				return (XPRMProcedure) base[name];
			}
		}
	}

	/// <summary>
	/// List of procedures in a dynamic link library.
	/// </summary>
	internal class XPRMProceduresOfModule : XPRMProcedures
	{
		private XPRMModule dso;

		/// <summary>
		/// Internal constructor used by {@link XPRMModule}.
		/// </summary>
		internal XPRMProceduresOfModule(XPRMModule dso) : base(dso)
		{
			this.dso = dso;
		}

		internal override void PopulateList(IList lst)
		{
			IntPtr it = IntPtr.Zero;
			string name, proto;
			int type, nbpar;

			// Each step fills in the name, prototype, parameter count and type of one procedure; a
			// zero iterator ends the list.
			while ((it = DllImports.XPRMgetnextdsoproc(dso.Reference, it,
				   out name, out proto, out nbpar, out type)) != IntPtr.Zero)
				lst.Add(new XPRMProcedure(dso, type, name, nbpar, proto));
			// Keeps the model alive until the last native call has returned.
			GC.KeepAlive(Model);
		}
	}

    /// <summary>
	/// List of IO drivers.
	/// </summary>
	public class XPRMIODrivers : XPRMIdentifiers
	{
		private XPRMModule dso;

		/// <summary>
		/// Internal constructor for IO drivers of Mosel model.
		/// </summary>
		internal XPRMIODrivers(XPRM xprm) : base(xprm)
		{
			// A null dso marks this list as the global driver list, and PopulateList then keeps
			// every driver.
			dso = null;
		}
		/// <summary>
		/// Internal constructor for IO drivers of dynamic link library.
		/// </summary>
		internal XPRMIODrivers(XPRMModule dso) : base(dso)
		{
			this.dso = dso;
		}
		/// <summary>
		/// Walks all I/O drivers known to the runtime and, for a module list, keeps only those
		/// whose module name equals this module's name.
		/// </summary>
		internal override void PopulateList(IList lst)
		{
			string dsoname = (dso != null ? dso.Name : null);
			IntPtr it = IntPtr.Zero;
			string drvname, modname, info;

			while ((it = DllImports.XPRMgetnextiodrv(it, out drvname, out modname, out info)) != IntPtr.Zero)
			{
				// For a module list, a driver with a null module name is skipped, so
				// dsoname.Equals is never called with null; the comparison is case sensitive.
				if (dso == null || modname != null && dsoname.Equals(modname))
					lst.Add(new XPRMIODriver(modname, drvname, info, (dso != null ? dso : Owner)));
			}
			// Keeps the model alive until the native walk is over.
			GC.KeepAlive(Model);
		}
		/// <summary>
		/// Get the <I>i</I>th element in the collection.
		/// </summary>
		/// <param name="i">Index of element.</param>
		/// <returns>Element at index <I>i</I>.</returns>
		/// <remarks>This is a COBall collection so <I>i</I> is the index of the <b>item</b> in the collection, not the code.</remarks>
		public XPRMIODriver this[int i]
		{
			get
			{
				return (XPRMIODriver) base[i];
			}
		}
		/// <summary>
		/// Get the element with the specified name in the collection.
		/// </summary>
		/// <param name="name">Item name (case insensitive).</param>
		/// <returns>IODriver <I>name</I> in the collection.</returns>
		/// <exception cref="Mosel.XPRMNotFoundException">No element called <I>name</I> in the collection.</exception>
		public XPRMIODriver this[string name]
		{
			get
			{
				return (XPRMIODriver) base[name];
			}
		}
	}
}
