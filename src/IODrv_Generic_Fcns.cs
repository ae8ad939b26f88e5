using System.Runtime.InteropServices;

namespace Mosel
{
    /// <summary>
    /// Contains pointers to C implementations of a generic I/O driver.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
        internal struct IODrv_Generic_Fcns
    {
        /// <summary>
        /// Sequential layout: the field order must match the native function table exactly.
        /// </summary>
        public DllImports.mm_iodrv_close       close;
        /// <summary>
        /// Read and write share one delegate signature.
        /// </summary>
        public DllImports.mm_iodrv_sync        read;
        /// <summary>
        /// Must stay directly after read to keep the native layout.
        /// </summary>
        public DllImports.mm_iodrv_sync        write;
        /// <summary>
        /// Handles initialisation from the application into the engine.
        /// </summary>
        public DllImports.mm_iodrv_initfrom    initfrom;
        /// <summary>
        /// Handles passing engine data back to the application.
        /// </summary>
        public DllImports.mm_iodrv_initto      initto;
    }
}
