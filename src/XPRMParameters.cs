using System;
using System.Collections;

namespace Mosel
{
	/// <summary>
	/// Base class for parameter lists.
	/// </summary>
	public abstract class XPRMParameters : XPRMNamedObjectsList
	{
		internal XPRMParameters(XPRMObject owner) : base(owner)
		{
		}
		/// <summary>
		/// Get the <I>i</I>th element in the collection.
		/// </summary>
		/// <param name="i">Index of element.</param>
		/// <returns>Element at index <I>i</I>.</returns>
		/// <remarks>This is a COBall collection so <I>i</I> is the index of the <b>item</b> in the collection, not the code.</remarks>
		public virtual XPRMParameter this[int i]
		{
			get
			{
				return (XPRMParameter) base[i];
			}
		}
		/// <summary>
		/// Get the parameter with the specified name in the collection.
		/// </summary>
		/// <param name="name">Parameter name (case insensitive).</param>
		/// <returns>Parameter <I>name</I> in the collection.</returns>
		/// <exception cref="Mosel.XPRMNotFoundException">No element called <I>name</I> in the collection.</exception>
		public virtual XPRMParameter this[string name]
		{
			// Linear search that compares with case-sensitive string.Equals, although the doc
			// comment says case insensitive; a null name throws NullReferenceException.
			get
			{
				foreach (XPRMParameter p in this)
					if (name.Equals(p.Name))
						return p;
				// Reached when no parameter matches, including when the list is empty.
				throw new XPRMNotFoundException("Cannot find item '"+name+"'");
			}
		}
	}

	/// <summary>
	/// List of parameters in a dynamic link library.
	/// </summary>
	internal class XPRMParametersOfModule : XPRMParameters
	{
		private XPRMModule dso;

		/// <summary>
		/// Internal constructor used by {@link XPRMModule}.
		/// </summary>
		internal XPRMParametersOfModule(XPRMModule dso) : base(dso)
		{
			this.dso = dso;
		}

		internal override void PopulateList(IList lst)
		{
				IntPtr it = IntPtr.Zero;
				string name, descr;
				int code;

				// A zero iterator ends the walk; each step gives a name, a description and a code.
				while ((it = DllImports.XPRMgetnextdsoparam(dso.Reference, it,
						out name, out descr, out code)) != IntPtr.Zero)
				lst.Add(new XPRMDParameter(dso, name, descr, code));
			GC.KeepAlive(Model);
		}
	}

	/// <summary>
	/// List of parameters in a Mosel model.
	/// </summary>
	internal class XPRMParametersOfModel : XPRMParameters
	{
		private XPRMModel mod;

		/// <summary>
		/// Internal constructor used by {@link XPRMParameters}.
		/// </summary>
		internal XPRMParametersOfModel(XPRMModel mod) : base(mod)
		{
			this.mod = mod;
		}

		internal override void PopulateList(IList lst)
		{
			string pname;
			IntPtr it = IntPtr.Zero;

			// The name is returned and the iterator is advanced through ref; the walk stops on a
			// null name or a zero iterator, whichever comes first.
			while ((pname = DllImports.XPRMgetnextparam(mod.Reference, ref it)) != null && it != IntPtr.Zero)
    			lst.Add(new XPRMMParameter(mod, pname));
			GC.KeepAlive(Model);
		}
	}
}
