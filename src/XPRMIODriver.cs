namespace Mosel
{
	/// <summary>
	/// IO Driver class - contains information about an IO driver handler.
	/// </summary>
	public class XPRMIODriver: XPRMObjectBase, XPRMNamed
	{
		private string dso;
		private string name;
		private string info;

		internal XPRMIODriver(string dso, string name, string info, XPRMObject owner):
			base(owner)
		{
			this.dso = dso;
			this.name = name;
			this.info = info;
		}
		/// <summary>
		/// Get name of the IO driver.
		/// </summary>
		/// <returns>Name of IO driver.</returns>
		public string Name { get { return name; } }
		/// <summary>
		/// Get name of the module the IO driver is in.
		/// </summary>
		public string ModuleName { get { return dso; } }
		/// <summary>
		/// Get information about the IO driver.
		/// </summary>
		/// <returns>Information about IO driver.</returns>
		public string Info { get { return info; } }
		/// <summary>
		/// Get the module the IOCallback is in.
		/// </summary>
		/// <returns>The module the IOCallback is in, null if it is not in a named module.</returns>
		public XPRMModule GetModule()
		{
			// A driver that belongs to no module has a null module name, and this returns null for
			// it.
			return (ModuleName != null ? XPRM.GetXPRM(this).FindModule(ModuleName) : null);
		}
	}
}
