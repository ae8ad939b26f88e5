using System;

namespace Mosel
{
	/// <summary>
	/// A Mosel breakpoint.
	/// </summary>
	public class XPRMLocation : XPRMObjectBase
	{
		private int lineIndex;
		private XPRMModel model;

		/// <summary>
		/// Continue execution of mosel model.
		/// </summary>
		/// <remarks>Model will run to completion, or raise an exception at a breakpoint.</remarks>
		public static XPRMLocation DBG_STOP = new XPRMLocation(null, -3);
		/// <summary>
		/// Next line breakpoint.
		/// </summary>
		/// <remarks>Move to the next line in the the Mosel model.</remarks>
		public static XPRMLocation DBG_NEXT = new XPRMLocation(null, -2);
		/// <summary>
		/// Step breakpoint.
		/// </summary>
		/// <remarks>Execute the next line in the Mosel model.</remarks>
		public static XPRMLocation DBG_STEP = new XPRMLocation(null, -1);
		/// <summary>
		/// Continue breakpoint.
		/// </summary>
		/// <remarks>Continue to the next breakpoint or the end of the model.</remarks>
		public static XPRMLocation DBG_CONT = new XPRMLocation(null, 0);

		internal XPRMLocation(XPRMModel m, int i) : base(m)
		{
			model = m;
			lineIndex = i;
		}
		/// <summary>
		/// Get the line index within the Mosel model.
		/// </summary>
		public int LineIndex { get { return lineIndex; } }
		/// <summary>
		/// Get the model this location is within.
		/// </summary>
		public XPRMModel Model { get  { return model;} }
		/// <summary>
		/// Get the line number.
		/// </summary>
		/// <returns>Line number within the Mosel source code.</returns>
		public int Line
		{
			get
			{
				// Sentinel locations have no model, and there is nothing to ask the runtime about.
				if (model == null)
					throw new XPRMException("Model not set - is this a real XPRMLocation?");

				int line;
				string file;
				// Asks for the location on every call; a non-zero return means failure.
				if (DllImports.XPRMdbg_getlocation(model.Reference, LineIndex, out line, out file) != 0)
					throw new XPRMException("XPRMdbg_getlocation returned error code.");
				GC.KeepAlive(Model);
				return line;
			}
		}
		/// <summary>
		/// Get the filename.
		/// </summary>
		/// <returns>Filename.</returns>
		public string FileName
		{
			get
			{
				if (model == null)
					throw new XPRMException("Model not set - is this a real XPRMLocation?");

				int line;
				string file;
				// Same native query as Line, which this returns the file half of.
				if (DllImports.XPRMdbg_getlocation(model.Reference, LineIndex, out line, out file) != 0)
					throw new XPRMException("XPRMdbg_getlocation returned error code.");
				GC.KeepAlive(Model);
				return file;
			}
		}
		/// <summary>
		/// Convert to human readable form.
		/// </summary>
		/// <returns>Human readable representation.</returns>
		public override string ToString()
		{
			// Makes two native calls; it throws for the sentinel debug locations.
			return FileName + ":" + Line;
		}
	}
}
