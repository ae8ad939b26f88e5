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
			int ptbcind;

			// Walks the problem components of the given type; ptbcind identifies each component.
			while ((it = DllImports.XPRMgetnextpbcomp(model.Reference, it, typecode,
				   out ptbcind)) != IntPtr.Zero)
			{
				XPRMNativeType t;

				// An index of zero stands for the base problem, which is built directly with a
				// fixed name and type code and no native type lookup.
				if (ptbcind == 0)
					t = new XPRMNativeType(model, "mpproblem", 0x263);
				else
				{
					DllImports.XPRMalltypes p;

					// Property 0 gives the type name and property 1 gives its type code; both are
					// read for the type that XPRM_TYP derives from ptbcind.
					DllImports.XPRMgettypeprop(model.Reference, (int) DllImports.XPRM_TYP(ptbcind), 0, out p);
					DllImports.XPRMalltypes c;
					DllImports.XPRMgettypeprop(model.Reference, (int) DllImports.XPRM_TYP(ptbcind), 1, out c);
					t = new XPRMNativeType(model, p.GetString(), c.integer);
				}
				lst.Add(t);
			}
			GC.KeepAlive(Model);
		}
	}
}
