using System;
using System.Collections;

namespace Mosel
{
	/// <summary>
	/// Collection of dependencies.
	/// </summary>
	public class XPRMDependencies : XPRMNamedObjectsList
	{
		internal XPRMDependencies(XPRMModel model) : base(model)
		{
		}

		internal override void PopulateList(IList lst)
		{
			string name;
			int version, is_pack;
			IntPtr i;

			// A zero iterator ends the walk; a non-zero is_pack marks a package rather than a
			// module.
			for (i = IntPtr.Zero ; (i = DllImports.XPRMgetnextdep(Model.Reference, i,
				out name, out version, out is_pack)) != IntPtr.Zero ; )
				lst.Add(new XPRMDependency(Owner, name, version, (is_pack != 0)));
			// Keeps the model alive until the native walk is over.
			GC.KeepAlive(Model);
		}
	}

	/// <summary>
	/// A Mosel dependency.
	/// </summary>
	public class XPRMDependency : XPRMObjectBase, XPRMNamed
	{
		private bool isPackage;
		private int version;
		private string name;

		internal XPRMDependency(XPRMObject owner, string thename, int vers,
			bool pack) : base(owner)
		{
			name = thename;
			version = vers;
			isPackage = pack;
		}
		/// <summary>
		/// Get the package nature of the dependency.
		/// </summary>
		/// <returns>True if this is a package dependency.</returns>
		public bool IsPackage { get { return isPackage; } }
		/// <summary>
		/// Get the version of the dependency.
		/// </summary>
		/// <returns>Version of the dependency as string.</returns>
		/// <seealso cref="Mosel.XPRMVersion"/>
		public XPRMVersion Version { get { return new XPRMVersion(version); } }
		/// <summary>
		/// The name of the package or library.
		/// </summary>
		public string Name { get { return name; } }
	}
}
