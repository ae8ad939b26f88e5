using System;
using System.Runtime.InteropServices;

namespace Mosel
{
	/// <summary>
    /// Tiny support class to read and write the actual memory.
    /// </summary>
	internal static class Mem 
	{
		/// <summary>
        /// Reads an object from a given memory address.
        /// </summary>
        /// <typeparam name="T">type of value to extract</typeparam>
        /// <param name="mem">memory address where object is stored</param>
        /// <param name="val">where store the read value</param>
		public static void Read<T>(IntPtr mem, out T val) where T : struct
		{
			// The memory at mem must hold a valid T laid out as it is for marshalling; nothing is
			// checked.
			val = (T) Marshal.PtrToStructure(mem, typeof(T));
		}
	
	
		/// <summary>
        /// Assigns an object to a memory address.
        /// </summary>
        /// <typeparam name="T">type of value to store</typeparam>
        /// <param name="val">value to store</param>
        /// <param name="mem">memory address where value is to be stored</param>
		public static void Write<T>(T val, IntPtr mem) where T : struct
		{
			// fDeleteOld is false, so nothing that was already at mem is freed before it is
			// overwritten.
			Marshal.StructureToPtr(val, mem, false);
		}
	}
}
