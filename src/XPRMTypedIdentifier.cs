namespace Mosel
{
	/// <summary>
	/// A typed object with a name, i.e. it satisfies all three of
	/// {@link XPRMObject}, {@link XPRMNamed}, {@link XPRMTyped}.
	/// </summary>
	/// <remarks>
	/// This class is general enough to define an entity in a Mosel model, other
	/// than a node in the tree that forms the model. For a general definition,
	/// see {@link XPRMNode}.
	/// <p>
	/// The {@link XPRMDicoIdent} extension provides support for dynamic typing of
	/// the Mosel identifier by its {@link XPRMType}.</remarks>
	public abstract class XPRMTypedIdentifier : XPRMTypedObject, XPRMIdentifier
	{
		private string name;

		/// <summary>
		/// The name is fixed at construction; the type code goes to XPRMTypedObject.
		/// </summary>
		internal XPRMTypedIdentifier(XPRMObject owner, string name, int type):
			base(owner, type)
		{
			this.name = name;
		}
		/// <summary>
		/// Get the name of the entity.
		/// </summary>
		/// <returns>The name of the entity.</returns>
		public string Name { get { return name; } }
	}

	/// <summary>
	/// Dynamically typed identifier to simplify the use of {@link XPRMTypedIdentifier}.
	/// </summary>
	/// <remarks>
	/// This class is general enough to define an entity in a Mosel model, other
	/// than a node in the tree that forms the model. For a general definitin,
	/// see {@link XPRMNode}.
	/// <p>
	/// This extension provides support for dynamic typing of the Mosel identifier
	/// by its {@link XPRMType}.
	/// <p>
	/// This class is mostly used internally within the interface - definitions to
	/// support it are generally used (in abstract form) to simplify matching
	/// Mosel types to Mosel Designer types.
	/// </remarks>
	public abstract class XPRMDicoIdent : XPRMTypedIdentifier
	{
		/// <summary>
		/// Adds nothing to its base; it exists so that code can match on this type.
		/// </summary>
		internal XPRMDicoIdent(XPRMObject owner, string name, int type):
			base(owner, name, type)
		{
		}
	}
}
