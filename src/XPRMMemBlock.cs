using System;
using System.Runtime.InteropServices;

namespace Mosel
{
	/// <summary>
	/// A Mosel memory block.
	/// </summary>
	public class XPRMMemBlock : XPRMTypedIdentifier
	{
		private IntPtr memblkptr;
		private byte[] val;

		/// <summary>
		/// The pointer refers to a native memblk descriptor, and it is read right away so that
		/// Value is filled from construction on.
		/// </summary>
		internal XPRMMemBlock(XPRMModel model, string name, int type, IntPtr memblkptr) :
			base(model,name,type)
		{
			this.memblkptr = memblkptr;
			Refresh();
		}
	    /// <summary>
	    /// Given the pointer to the memory block, obtains its typecode, size, and value.
	    /// </summary>
		public void Refresh()
		{
			// Reads the descriptor again each time, so changes in size or address on the native
			// side are picked up.
			DllImports.XPRMmemblk mb = (DllImports.XPRMmemblk) Marshal.PtrToStructure(memblkptr, typeof(DllImports.XPRMmemblk));

			// A null pointer or a zero size gives an empty array, never null.
			if (mb.blkptr == DllImports.NULL || mb.size == 0)
				val = new byte[0];
			else
			{
				val = new byte[mb.size];
				// The size is cast to int, so a block of 2 GiB or more would not fit.
				Marshal.Copy(mb.blkptr, val, 0, (int) mb.size);
			}
			GC.KeepAlive(Model);
		}
		/// <summary>
		/// Update the value of the memory block by copying
		/// <code><b>value</b></code> back to Mosel.
		/// </summary>
		public void Update()
		{
			// Copies mb.size bytes from the array, using the native size; the array must be at
			// least that long, so resizing Value is not allowed.
			DllImports.XPRMmemblk mb = (DllImports.XPRMmemblk) Marshal.PtrToStructure(memblkptr, typeof(DllImports.XPRMmemblk));

			// An empty array writes nothing.
			if (val.Length > 0)
				Marshal.Copy(val, 0, mb.blkptr, (int) mb.size);
			GC.KeepAlive(Model);
		}
		/// <summary>
		/// Get the value of the memory block.
		/// </summary>
		public byte[] Value { get { return val; } }
		/// <summary>
		/// Convert to human readable form.
		/// </summary>
		/// <returns>Human readable representation.</returns>
		public override string ToString()
		{
			return Name + "=Memory block - size "+val.Length+" bytes.";
		}
	}
}
