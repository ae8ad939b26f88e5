using System;
using System.Collections;

namespace Mosel
{
	/// <summary>
	/// Collection of problem subcomponents.
	/// </summary>
	public class XPRMProblemComponents : XPRMObjectsList
	{
		private XPRMModel model;
		private int typecode;

		/// <summary>
		/// Takes the model and type code from the problem, so the components are listed for that
		/// problem type.
		/// </summary>
		internal XPRMProblemComponents(XPRMProblem p) :
			this(p.Model, (int) p.TypeCode)
		{
		}
		internal XPRMProblemComponents(XPRMModel m, int typecode) :
			base(m)
		{
			model = m;
			this.typecode = typecode;
		}
		internal override void PopulateList(IList lst)
		{
			IntPtr it = IntPtr.Zero;
			int compType;

			// Walks the problem components of the given type; compType identifies each component.
			while ((it = DllImports.XPRMgetnextpbcomp(model.Reference, it, typecode,
				   out compType)) != IntPtr.Zero)
			{
				XPRMNativeType t;

				// A component type of zero stands for the base problem, which is built directly with a
				// fixed name and type code and no native type lookup.
				if (compType == 0)
					t = new XPRMNativeType(model, "mpproblem", 0x263);
				else
				{
					DllImports.XPRMalltypes p;

					// Property 0 gives the type name and property 1 gives its type code; both are
					// read for the type that XPRM_TYP derives from compType.
					DllImports.XPRMgettypeprop(model.Reference, (int) DllImports.XPRM_TYP(compType), DllImports.XPRM_TPROP_NAME, out p);
					DllImports.XPRMalltypes c;
					DllImports.XPRMgettypeprop(model.Reference, (int) DllImports.XPRM_TYP(compType), DllImports.XPRM_TPROP_FEAT, out c);
					t = new XPRMNativeType(model, p.GetString(), c.integer);
				}
				lst.Add(t);
			}
			GC.KeepAlive(Model);
		}
	}
}
