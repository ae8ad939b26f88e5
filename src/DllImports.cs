/*
 * Declares the managed entry points into the native Mosel libraries: the runtime in xprm_rt.dll
 * (loading, running and inspecting models, licensing, modules and debugging), the compiler in
 * xprm_mc.dll, and xprmdn-c-helper.dll, which carries the native-function (NIFCT) calls and
 * accepts managed delegates as I/O driver callbacks. Values cross the boundary either as opaque
 * IntPtr handles or in the XPRMalltypes union, whose valid member depends on a type code the
 * caller gets separately. Strings go through the AsUtf8 custom marshaler, while caller-allocated
 * byte buffers and int index arrays are pinned and filled in place. Many calls walk native lists:
 * the caller hands back the handle or reference returned by the previous call. Delegates handed to
 * native code must stay referenced from managed code for as long as native code may call them.
 */
using System;
using System.Runtime.InteropServices;

namespace Mosel
{
    /// <summary>
    /// The class is abstract and holds only constants, static members, nested structs and delegate
    /// types, so it is never instantiated. CharSet.Ansi only affects string parameters that carry
    /// no MarshalAs; most strings here name the AsUtf8 custom marshaler, which overrides it. The
    /// runtime and compiler imports use the default Winapi calling convention, while the helper-DLL
    /// NIFCT imports state Cdecl explicitly; each must match how the native function is exported.
    /// </summary>
    internal abstract class DllImports
    {
        /* xprm.h */

        /*  XPRM_PBxyz: Flags for Mosel F_pb_*() functions
         *  ----------  ----------------------------------
         */
        public const int XPRM_PBSOL = 0x01;
        /// <summary>
        /// XPRM_PBSOL, XPRM_PBCHG and XPRM_PBOBJ are single bits, but the result codes share bits 1
        /// to 3: XPRM_PBINF 0x06 is PBOPT|PBUNF, XPRM_PBOTH 0x0a is PBOPT|PBUNB, and XPRM_PBRES
        /// 0x0e covers all of them. A result is therefore read as (status &amp; XPRM_PBRES) and
        /// compared for equality; testing (status &amp; XPRM_PBOPT) != 0 is also true for 0x06 and
        /// 0x0a.
        /// </summary>
        public const int XPRM_PBOPT = 0x02;
        public const int XPRM_PBUNF = 0x04;
        public const int XPRM_PBINF = 0x06;
        public const int XPRM_PBUNB = 0x08;
        public const int XPRM_PBOTH = 0x0a;
        public const int XPRM_PBRES = 0x0e;
        public const int XPRM_PBCHG = 0x10;
        public const int XPRM_PBOBJ = 0x20;

        /*  Mosel model load options
         *  ------------------------
         */
        public const int XPRM_F_TEXT = 0x0;
        /// <summary>
        /// XPRM_F_TEXT, XPRM_F_READ and XPRM_F_INPUT are 0, meaning no bit set, so text or read
        /// mode is detected by XPRM_F_BINARY or XPRM_F_WRITE being absent, not by ANDing with a
        /// zero constant. Flags combine with |, e.g. XPRM_F_WRITE | XPRM_F_APPEND | XPRM_F_LINBUF
        /// gives 0x16.
        /// </summary>
        public const int XPRM_F_BINARY = 0x1;
        public const int XPRM_F_READ = 0x0;
        public const int XPRM_F_INPUT = 0x0;
        public const int XPRM_F_WRITE = 0x2;
        /// <summary>
        /// Same value as XPRM_F_WRITE, so either name sets the same bit.
        /// </summary>
        public const int XPRM_F_OUTPUT = 0x2;
        public const int XPRM_F_APPEND = 0x4;
        public const int XPRM_F_ERROR = 0x8;
        public const int XPRM_F_LINBUF = 0x10;
        public const int XPRM_F_INIT = 0x20;
        public const int XPRM_F_SILENT = 0x40;
        public const int XPRM_F_ONCE = 0x80;

        /// <summary>
        /// Sequential selectors from 0 to 12, not bit flags: each value picks exactly one property,
        /// so they are compared for equality and never ORed together.
        /// </summary>
        public const int XPRM_PROP_NAME = 0;
        public const int XPRM_PROP_ID = 1;
        public const int XPRM_PROP_VERSION = 2;
        public const int XPRM_PROP_SYSCOM = 3;
        public const int XPRM_PROP_USRCOM = 4;
        public const int XPRM_PROP_SIZE = 5;
        public const int XPRM_PROP_NBREF = 6;
        public const int XPRM_PROP_DATE = 7;
        public const int XPRM_PROP_PATH = 8;
        public const int XPRM_PROP_IMCI = 9;
        public const int XPRM_PROP_PRIORITY = 10;
        public const int XPRM_PROP_SECSTAT = 11;
        public const int XPRM_PROP_SKEYFP = 12;
        /// <summary>
        /// Unlike the selectors above these are distinct powers of two, so several can be set at
        /// once, e.g. 0x3 means crypted and signed.
        /// </summary>
        public const int XPRM_SECSTAT_CRYPTED = 0x1;
        public const int XPRM_SECSTAT_SIGNED = 0x2;
        public const int XPRM_SECSTAT_VERIFIED = 0x4;
        public const int XPRM_SECSTAT_UNVERIFIED = 0x8;

        /// <summary>
        /// Selectors whose values overlap XPRM_PROP_* (both start at 0), so a value from one set
        /// must not be passed where the other is expected.
        /// </summary>
        public const int XPRM_TPROP_NAME = 0;
        public const int XPRM_TPROP_FEAT = 1;
        public const int XPRM_TPROP_EXP = 2;
        public const int XPRM_TPROP_PBID = 3;

        /// <summary>
        /// Keeps bits 0 to 11 of a packed type word; e.g. o = 0x21003 gives 0x003. The two helpers
        /// below mask without shifting, so for the same o they give 0x01000 and 0x20000, with each
        /// result keeping its bit position inside o.
        /// </summary>
        public static XPRMVarType XPRM_TYP(int o) { return (XPRMVarType)(o & XPRM_MSK_TYP); }
        public static XPRMVarStruct XPRM_STR(int o) { return (XPRMVarStruct)(o & XPRM_MSK_STR); }
        public static XPRMStorageState XPRM_GRP(int o) { return (XPRMStorageState) (o & XPRM_MSK_GRP); }

        /// <summary>
        /// Packs a version as major*1000000 + minor*1000 + release; e.g. (3, 2, 1) gives 3002001.
        /// Minor and release must stay below 1000 to be unambiguous, since (1, 1000, 0) gives the
        /// same 2000000 as (2, 0, 0); a major of 2148 or more exceeds int.MaxValue and wraps in the
        /// default unchecked context.
        /// </summary>
        public static int XPRM_MKVER(int major, int minor, int release)
        {
            return release + minor * 1000 + major * 1000 * 1000;
        }

        /// <summary>
        /// The four masks cover disjoint bit ranges of one type word: type in bits 0 to 11,
        /// structure in 12 to 16, group in 17 and 18, and XPRM_MSK_FIN in bit 19, so all four parts
        /// coexist without overlap.
        /// </summary>
        public const int XPRM_MSK_TYP = 0xFFF;
        public const int XPRM_MSK_STR = 0x1F000;
        public const int XPRM_MSK_GRP = 0x60000;
        public const int XPRM_MSK_FIN = 0x80000;

        /*  XPRMalltypes: types used to refer to different 
         *  --------------data (mainly for passing arguments) 
         */
        [StructLayout(LayoutKind.Explicit)]
        public struct XPRMalltypes
        {
            /// <summary>
            /// Explicit layout with every field at offset 0 makes this a C-style union sized by its
            /// widest member (8 bytes for the double, and for the pointers in a 64-bit process).
            /// Writing any field overwrites the others, and only the field matching the type code
            /// reported with the value holds meaningful data.
            /// </summary>
            [FieldOffset(0)]
            public int integer;
            [FieldOffset(0)]
            public double real;
            /// <summary>
            /// Booleans travel as a 4-byte int, not a C# bool, so they share the bit pattern of
            /// integer; read them through Bool.
            /// </summary>
            [FieldOffset(0)]
            public int boolean;
            /// <summary>
            /// Pointer to a native string; decode it with GetString instead of using the IntPtr
            /// directly.
            /// </summary>
            [FieldOffset(0)]
            public IntPtr moselstring;
            [FieldOffset(0)]
            public IntPtr mpvar;
            [FieldOffset(0)]
            public IntPtr linctr;
            [FieldOffset(0)]
            public IntPtr moselset;
            [FieldOffset(0)]
            public IntPtr list;
            [FieldOffset(0)]
            public IntPtr array;
            [FieldOffset(0)]
            public IntPtr moselref;
            [FieldOffset(0)]
            public IntPtr proc;
            [FieldOffset(0)]
            public IntPtr memblk;
            /// <summary>
            /// Native size_t; UIntPtr has its width in both 32- and 64-bit processes.
            /// </summary>
            [FieldOffset(0)]
            public UIntPtr size;

            /// <summary>
            /// Treats the slot as a native string pointer and decodes it through AsUtf8.fromUtf8;
            /// only meaningful when the value's type code says it holds a string.
            /// </summary>
            public string GetString()
            {
                return AsUtf8.fromUtf8(this.moselstring);
            }

            /// <summary>
            /// Registers s with the native context ctx through XPRMnifct_regstring and keeps the
            /// pointer that call returns, overwriting whatever the union held before.
            /// </summary>
            public void SetString(IntPtr ctx, string s) {
                    this.moselstring = XPRMnifct_regstring(ctx, s);
            }

            /// <summary>
            /// The getter treats any nonzero int as true, so a native 2 still reads as true; the
            /// setter writes exactly 1 or 0 across the low 4 bytes of the union.
            /// </summary>
            public Boolean Bool {
                get { return boolean != 0; }
                set { boolean = value ? 1 : 0; }
            }

        }

        // function prototypes
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr XPRMfindmod(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            string name,
            int number
            );

        /// <summary>
        /// Takes one model handle and returns another, so the loaded models are walked by feeding
        /// each result back in.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr XPRMgetnextmod(IntPtr model);


        /* Execution of Mosel models */

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern XPRMRunResult XPRMrunmod(IntPtr model, out int returned,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            string parlist);

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern void XPRMresetmod(IntPtr model);

        /// <summary>
        /// Returns an int rather than a bool, so callers compare the result with zero.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMisrunmod(IntPtr model);
        
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern void XPRMstoprunmod(IntPtr model);

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr XPRMloadmod(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            string bname,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            string intname);

        /// <summary>
        /// Takes the same two names as XPRMloadmod plus four further UTF-8 strings; all six share
        /// one type, so the compiler cannot catch a swapped argument and the order must follow the
        /// native signature.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr XPRMloadmodsec(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            string bname,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            string intname,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            string options,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            string passfile,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            string privkey,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            string keys);

        /// <summary>
        /// Returns an int status, unlike XPRMresetmod and XPRMstoprunmod, which return nothing.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMunloadmod(IntPtr model);

        /* Access to model identifiers */

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMfindident(IntPtr model,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            string text, out XPRMalltypes value);

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMfindtypecode(IntPtr model,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            string typenme);

        /// <summary>
        /// Identifier iterator: the native side updates reference through the ref parameter, so the
        /// same variable must be passed back on each call to advance; each returned name is decoded
        /// by AsUtf8.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
        public static extern string XPRMgetnextident(IntPtr model, ref IntPtr reference);

        /// <summary>
        /// Uses the same ref-cursor pattern as XPRMgetnextident.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
        public static extern string XPRMgetnextparam(IntPtr model, ref IntPtr reference);

        /*  Access to routines 
         *  ------------------
         */
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMgetprocinfo(IntPtr proc,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            out string partyp, out int nbpar, out int type);

        /// <summary>
        /// Takes a procedure handle and returns another of the same kind, so a chain is walked by
        /// passing each result back in.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr XPRMgetnextproc(IntPtr proc);

        /*  Access to sets 
         *  --------------
         */
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMgetsetsize(IntPtr set);

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMgetsettype(IntPtr set);

        /// <summary>
        /// Together with XPRMgetlastsetndx this gives the bounds of the indices to pass to
        /// XPRMgetelsetval.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMgetfirstsetndx(IntPtr set);

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMgetlastsetndx(IntPtr set);

        /// <summary>
        /// Fills value with the element at ndx; which union field is valid depends on the set's
        /// element type from XPRMgetsettype.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr XPRMgetelsetval(IntPtr set, int ndx, out XPRMalltypes value);

        /// <summary>
        /// value is passed by ref, so it must already hold the element being looked up before the
        /// call.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMgetelsetndx(IntPtr model, IntPtr set, ref XPRMalltypes value);

        /*  Access to arrays 
         *  ----------------
         */
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMgetarrval(
            IntPtr tab,
            int[] indices,
            out XPRMalltypes val
         );

        /// <summary>
        /// sets must be allocated by the caller with one slot per dimension as reported by
        /// XPRMgetarrdim. int[] and IntPtr[] are blittable, so these arrays are pinned and native
        /// writes land directly in the managed array.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern void XPRMgetarrsets(IntPtr tab, IntPtr[] sets);

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMgetarrdim(IntPtr tab);

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMgetarrtype(IntPtr tab);

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMgetarrsize(IntPtr tab);

        /// <summary>
        /// Writes the index tuple of the first entry into indices in place; the array must already
        /// have one element per dimension, since the native side receives only a pointer.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMgetfirstarrentry(IntPtr tab, int[] indices);

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMgetfirstarrtruentry(IntPtr tab, int[] indices);

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMgetlastarrentry(IntPtr tab, int[] indices);

        /// <summary>
        /// Advances indices in place starting from the tuple it currently holds, so one array is
        /// reused for the whole walk: fill it with XPRMgetfirstarrentry, then pass the same array
        /// here on each step.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMgetnextarrentry(IntPtr tab, int[] indices);

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMgetnextarrtruentry(IntPtr tab, int[] indices);

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMchkarrind(IntPtr tab, int[] indices);

        /// <summary>
        /// Compares two index tuples of nbdim entries each; both arrays need at least nbdim
        /// elements.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMcmpindices(int nbdim, int[] ind1, int[] ind2);

        /*  Access to linear algebra elements 
         *  ---------------------------------
         */
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMgetvarnum(IntPtr model, IntPtr var);

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMgetctrnum(IntPtr model, IntPtr ctr);

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMgetprobstat(IntPtr model);

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern double XPRMgetobjval(IntPtr model);

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern double XPRMgetvsol(IntPtr model, IntPtr var);

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern double XPRMgetcsol(IntPtr model, IntPtr ctr);

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern double XPRMgetrcost(IntPtr model, IntPtr var);

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern double XPRMgetdual(IntPtr model, IntPtr ctr);

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern double XPRMgetslack(IntPtr model, IntPtr ctr);

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern double XPRMgetact(IntPtr model, IntPtr ctr);

        /* Management of the run-time library */

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMinit();

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMfinish();

        /// <summary>
        /// msgbuf is a caller-allocated buffer of len bytes that the native side writes into; no
        /// string marshaling applies to byte[], so the caller decodes the bytes itself.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMgetlicerrmsg(
          byte[] msgbuf,
          int len
         );

        /// <summary>
        /// oemnum is passed by ref, so the native side can both read and update it.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMlicense(ref int oemnum,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            string oemmsg);

        /// <summary>
        /// EntryPoint binds this second managed name to the same native XPRMlicense export, with
        /// the message parameter as a writable byte buffer instead of an input string.
        /// </summary>
        [DllImport("xprm_rt.dll", EntryPoint = "XPRMlicense", CharSet = CharSet.Ansi)]
        public static extern int XPRMlicense_getoemmsg(ref int oemnum,
                                                       byte[] buf);

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMbeginlicensing(out int is_oem);

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMendlicensing();

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
        public static extern string XPRMgetlicinfo();

        /// <summary>
        /// Setter paired with XPRMgetlocaledir below; both sides convert the path through AsUtf8.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern void XPRMsetlocaledir(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            string path
        );

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
        public static extern string XPRMgetlocaledir();

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern void XPRMsetdefworkdir(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            string path
        );

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
        public static extern string XPRMgetdefworkdir();

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMremovetmpdir();

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMsetdefstream(IntPtr model, int wmd,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            string name);

        /// <summary>
        /// path is an output buffer of rlen bytes filled by the native side; str goes in as UTF-8
        /// and acc is an integer mode.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMpathcheck(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            string str,
            byte[] path,
            int rlen,
            int acc);

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
        public static extern string XPRMgetlibpath();

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern void XPRMfreelibpath();

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
        public static extern string XPRMgetversion();

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMgetversions(int whichone);

        /* Matrix generator / problem in memory */
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMexportprob(IntPtr model,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            string options,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            string fname,
            IntPtr obj);


        /* Load Mosel-DSO libraries for use with embedded Xpress-Mosel */
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr XPRMpreloaddso(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            string name);

        /// <summary>
        /// DSO iterators take the previous reference by value and return the next one, so a loop
        /// passes each return value back as reference; the out strings are decoded by AsUtf8 on
        /// each call.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr XPRMgetnextdsoproc(IntPtr dso, IntPtr reference,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            out string name,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            out string partyp,
            out int nbpar, out int type);

        /// <summary>
        /// The valid field of value depends on the type reported through the out type parameter of
        /// the same call.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr XPRMgetnextdsoconst(IntPtr dso, IntPtr reference,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            out string name,
            out int type,
            out XPRMalltypes value);

        /// <summary>
        /// props is an unsigned 32-bit word, so it cannot be compared directly with the signed int
        /// constants above without a cast.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr XPRMgetnextdsotype(IntPtr dso, IntPtr reference,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            out string name, out UInt32 props);

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr XPRMgetnextdsoparam(IntPtr dso, IntPtr reference,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            out string name,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            out string desc, out int type);

        /// <summary>
        /// type is returned alongside value and must be read first to know which XPRMalltypes field
        /// to use.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMgetdsoparam(IntPtr model, IntPtr dso,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            string name,
            out int type, out XPRMalltypes value);

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMgetdsoprop(IntPtr dso, int type, out XPRMalltypes value);

        /// <summary>
        /// Output goes into the caller-owned buf, limited to size bytes, so buf must be allocated
        /// with at least that length.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMdsotyptostr(IntPtr model, int code, IntPtr value, byte[] buf, int size);

        /// <summary>
        /// yesno is a C-style int flag: 0 for no, nonzero for yes.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern void XPRMautounloaddso(int yesno);

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern void XPRMflushdso();

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr XPRMgetnextdso(IntPtr dso);

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr XPRMfinddso(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            string name);

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern void XPRMsetdsopath(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            string name);

        /// <summary>
        /// Fills the caller-allocated path with at most len bytes.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMgetdsopath(byte[] path, int len);

        /* Access to I/O drivers */
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr XPRMgetnextiodrv(IntPtr prev,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            out string name,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            out string module,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            out string info);

        /* Access to object properties */
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMgetmodprop(IntPtr model, int what, out XPRMalltypes result);

        /// <summary>
        /// Iterator that returns a position to be passed back as p on the next call, reporting each
        /// entry's name, version and kind through out parameters.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr XPRMgetnextdep(
            IntPtr Reference, IntPtr p,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            out string nameptr,
            out int version, out int what);

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMgettypeprop(IntPtr model, int code, int what, out XPRMalltypes result);

        /// <summary>
        /// data receives a raw pointer next to the out type code, so how to read it depends on that
        /// code.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr XPRMgetnextreq(IntPtr model, IntPtr Reference,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            out string nameptr,
            out int type,
            out IntPtr data);

        /// <summary>
        /// Uses the same by-value cursor pattern: pass the returned IntPtr back as Reference to
        /// continue.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr XPRMgetnextpbcomp(IntPtr model, IntPtr Reference,
                                                      int code, out int component_type);

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMselectprob(IntPtr model, int code, IntPtr pb);

        /// <summary>
        /// Field iterator over the type named by code; it reports a number for each field, and
        /// XPRMgetfieldval takes a num together with the same code and a record reference.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr XPRMgetnextfield(IntPtr model,
                                                     IntPtr reference, int code,
                                                     [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            out string name, out int type, out int number);

        /// <summary>
        /// value must be read through the union field that matches the field type reported by
        /// XPRMgetnextfield.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern void XPRMgetfieldval(IntPtr model, int code,
                                                  IntPtr recRef, int num,
                                                  out XPRMalltypes value);

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMgetlistsize(IntPtr lstRef);
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMgetlisttype(IntPtr lstRef);
        /// <summary>
        /// List iterator: pass the returned reference back in to advance; type tells which field of
        /// value holds the current element.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr XPRMgetnextlistelt(IntPtr lstRef, IntPtr reference,
                                                       out int type, out XPRMalltypes value);

        // For compiler callbacks

        public static readonly IntPtr XPRM_KEEPOBJ = new IntPtr(1);

        /// <summary>
        /// IntPtr values cannot be const, so this and XPRM_KEEPOBJ above are static readonly; NULL
        /// mirrors the C null pointer for arguments and comparisons.
        /// </summary>
        public static readonly IntPtr NULL = IntPtr.Zero;

        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMcb_sendint(IntPtr cb, int i, int flush);
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMcb_sendreal(IntPtr cb, double d, int flush);
        /// <summary>
        /// text is re-encoded as UTF-8 by AsUtf8, so for non-ASCII text its byte count differs from
        /// text.Length; len is passed exactly as given.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMcb_sendstring(IntPtr cb,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
        string text, int len, int flush);
        /// <summary>
        /// ctrl is a single byte, not a char.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMcb_sendctrl(IntPtr cb, Byte ctrl, int flush);

        /// <summary>
        /// The marshaler keeps cb alive only for the duration of this call, which covers callbacks
        /// made while the model runs inside it; if native code kept the pointer past the return,
        /// the caller would have to hold its own reference.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern XPRMRunResult XPRMdbg_runmod(IntPtr model, out int returned,
                          [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
                          string parlist, DllImports.XPRMDebuggerCallback cb, IntPtr dbgctx);
        /// <summary>
        /// StdCall, unlike the Cdecl I/O-driver delegates below; the convention must match how the
        /// native runtime calls it. lindex is the same kind of value that XPRMdbg_getlocation
        /// converts into a file name and line.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int XPRMDebuggerCallback(IntPtr dctx, XPRMRunResult vmstat,
                                                 int lindex);
        /// <summary>
        /// Only a raw buffer pointer and a byte count arrive, with no array marshaling, so the
        /// callee itself reads or writes at most bufsize bytes through buf.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int XPRMIOCallbackFunction(IntPtr modref, IntPtr reference,
                                                   IntPtr buf, UInt32 bufsize);
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMdbg_getnblndx(IntPtr model);
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMdbg_clearbrkp(IntPtr model, int lindex);
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMdbg_setbrkp(IntPtr model, int lindex);
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMdbg_setstacklev(IntPtr model, int level);
        /// <summary>
        /// Turns lindex into a line number and a file name via two out parameters, the name being
        /// decoded by AsUtf8.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMdbg_getlocation(IntPtr model, int lindex, out int line,
                                                     [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
                    out string filename);
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMdbg_findproclndx(IntPtr model, IntPtr proc);
        /// <summary>
        /// Sequential layout mirrors a C struct holding a pointer followed by a 32-bit size; in a
        /// 64-bit process 4 bytes of padding follow the size, making the struct 16 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct XPRMmemblk
        {
            public IntPtr blkptr;
            public UInt32 size;
        }

        /* Public access to anns */
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
        public static extern string XPRMgetnextanident(IntPtr model, ref IntPtr reference);
        /// <summary>
        /// ann is a caller-allocated array and maxann its capacity, so the array needs at least
        /// maxann slots.
        /// </summary>
        [DllImport("xprm_rt.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMgetannotations(IntPtr model,
                                                    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
                    string ident,
                                                    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
                    string prefix,
                                                    IntPtr[] ann, int maxann);

        /* xprm_mc.h */

        /* Compiler functionality */

        [DllImport("xprm_mc.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMcompmod(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
                string options,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
                string srcfile,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
                string destfile,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
                string userc);


        /// <summary>
        /// Extends XPRMcompmod with three more UTF-8 strings; with seven strings of the same type,
        /// argument order is the only guard against swapped values.
        /// </summary>
        [DllImport("xprm_mc.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMcompmodsec(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
                string options,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
                string srcfile,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
                string destfile,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
                string userc,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
                string passkey,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
                string privkey,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
                string kfile);


        /// <summary>
        /// Besides its int result, returns an int and a model handle through the two out
        /// parameters.
        /// </summary>
        [DllImport("xprm_mc.dll", CharSet = CharSet.Ansi)]
        public static extern int XPRMexecmod(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            string options,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            string srcfile,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            string parlist,
            out int returned,
            out IntPtr rtmod);

        // Specific to the C# library
        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi)]
        public static extern int mmdotnet_iodrvs_set_generic_function_pointers(mm_iodrv_close close,
            mm_iodrv_sync read, mm_iodrv_sync write, mm_iodrv_initfrom initfrom, mm_iodrv_initto initto);

        /// <summary>
        /// Together with the generic setter above, these registrations turn delegates into native
        /// function pointers that outlive the call, so the delegate objects must stay referenced
        /// from managed code or the garbage collector may free them while native code still calls
        /// them.
        /// </summary>
        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi)]
        public static extern int mmdotnet_iodrvs_set_open_function_pointers(mm_iodrv_open dotnet_open,
            mm_iodrv_open dotnetraw_open);


        /// <summary>
        /// Cdecl signatures for the helper DLL's I/O-driver callbacks; each receives the ctx and
        /// stream pointers from native code.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int mm_iodrv_close(IntPtr ctx, IntPtr stream, int mode);
        /// <summary>
        /// Marked unsafe because pAddrsArray and pNbReadArray are raw pointers the callee indexes
        /// directly. SizeParamIndex = 2 makes the marshaler build labelsArray and typesArray with
        /// nbrec elements, e.g. nbrec 3 yields three labels and three types.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate int mm_iodrv_initfrom(IntPtr ctx, IntPtr stream, int nbrec,
                      [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] IntPtr[] labelsArray,
                      [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] int[] typesArray,
                      IntPtr* pAddrsArray, int* pNbReadArray);
        /// <summary>
        /// Same shape as mm_iodrv_initfrom minus the read-count pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate int mm_iodrv_initto(IntPtr ctx, IntPtr stream, int nbrec,
                      [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] IntPtr[] labelsArray,
                      [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] int[] typesArray,
                      IntPtr* pAddrsArray);
        /// <summary>
        /// mode and enc are by ref, so the callee can change them; pFname arrives as a raw pointer
        /// that the callee must decode itself, e.g. with AsUtf8.fromUtf8.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr mm_iodrv_open(IntPtr ctx, ref Int32 mode, IntPtr pFname, ref Int32 enc);
        /// <summary>
        /// One signature serves both the read and write slots of
        /// mmdotnet_iodrvs_set_generic_function_pointers. SizeParamIndex = 3 sizes bytes from size,
        /// and [In][Out] copies the native buffer into the managed array before the callee runs and
        /// back afterwards, so the callee's writes reach native memory.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int mm_iodrv_sync(IntPtr ctx, IntPtr stream,
                   [Out] [In] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] bytes, UInt32 size);

        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi)]
        public static extern int mmdotnet_register();

        /// <summary>
        /// Maps one opaque native context pointer to another; C# never dereferences either.
        /// </summary>
        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr mmdotnet_get_mosel_debug_context(IntPtr mmctx);

        /// <summary>
        /// StdCall here although the I/O-driver delegates are Cdecl; pLabel is a raw pointer that
        /// the callee decodes itself.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int CBData_Fcn_Init(IntPtr cbinit, IntPtr reference, IntPtr pLabel,
                                            int type, IntPtr obj);

        /// <summary>
        /// Returns a native handle built around cbinit, so the delegate must stay referenced in
        /// managed code for as long as that handle may invoke it; s_cbdata_free below takes a
        /// handle of this kind.
        /// </summary>
        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr s_cbdata_create_init(CBData_Fcn_Init cbinit);

        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi)]
        public static extern void s_cbdata_free(IntPtr cbdata);

        // NIFCT API

        /* Extracting parameters */
        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XPRMnifct_getparam(IntPtr ctx, int parnum, out XPRMalltypes val);

        /* Handling sets */
        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XPRMnifct_getsetsize(IntPtr set);

        /// <summary>
        /// The XPRMnifct_* imports go through the helper DLL with Cdecl instead of xprm_rt.dll, so
        /// they must be kept apart from the runtime imports of the same name above.
        /// </summary>
        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XPRMnifct_getsettype(IntPtr set);

        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XPRMnifct_getfirstsetndx(IntPtr set);

        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XPRMnifct_getlastsetndx(IntPtr set);

        /// <summary>
        /// vals is passed by ref as the element to add, and ndx receives an int result from the
        /// native side.
        /// </summary>
        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XPRMnifct_addelset(IntPtr ctx, IntPtr set, ref XPRMalltypes vals, out int ndx);

        /* Handling arrays */
        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XPRMnifct_getarrval(IntPtr tab, int[] indices, out XPRMalltypes adr);

        /// <summary>
        /// sets needs one slot per array dimension, as with XPRMgetarrsets.
        /// </summary>
        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void XPRMnifct_getarrsets(IntPtr tab, IntPtr[] sets);

        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XPRMnifct_getarrdim(IntPtr tab);

        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XPRMnifct_getarrtype(IntPtr tab);

        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XPRMnifct_getarrsize(IntPtr tab);

        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XPRMnifct_getfirstarrentry(IntPtr tab, int[] indices);

        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XPRMnifct_getfirstarrtruentry(IntPtr tab, int[] indices);

        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XPRMnifct_getnextarrentry(IntPtr tab, int[] indices);

        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XPRMnifct_getnextarrtruentry(IntPtr tab, int[] indices);

        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XPRMnifct_cmpindices(int nbdim, int[] ind1, int[] ind2);

        /// <summary>
        /// indices must hold one entry per dimension; val is passed by ref, and its valid union
        /// field is chosen by the array's element type from XPRMnifct_getarrtype.
        /// </summary>
        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XPRMnifct_setarrval(IntPtr ctx, IntPtr tab, int[] indices,
                                                     ref XPRMalltypes val);

        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XPRMnifct_gettypeprop(IntPtr ctx, int code, int what, out XPRMalltypes result);

        /* Handling strings */
        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr XPRMnifct_regstring(IntPtr ctx, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")] string s);

        /* Printing messages on the console */
        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void XPRMnifct_dispmsg(IntPtr ctx, string format);

        /* Manipulating references */
        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr XPRMnifct_getelsetval(IntPtr ctx, IntPtr set, int ndx,
                                                          out XPRMalltypes val);

        /// <summary>
        /// XPRMnifct_delref takes the type code as well as the reference, so the caller keeps the
        /// type alongside each reference it creates.
        /// </summary>
        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr XPRMnifct_newref(IntPtr ctx, int type, IntPtr arg3);
        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void XPRMnifct_delref(IntPtr ctx, int type, IntPtr reference);

        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XPRMnifct_getlistsize(IntPtr list);

        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr XPRMnifct_getnextlistelt(IntPtr list, IntPtr reference,
                                                            out int type, out XPRMalltypes elt);
        /// <summary>
        /// type states which union field of elt is valid for the element being added.
        /// </summary>
        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XPRMnifct_addellist(IntPtr ctx, IntPtr list, int type,
                                                     ref XPRMalltypes elt);

        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr XPRMnifct_getnextfield(
            IntPtr ctx,
            IntPtr reference, int code,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")]
            out string name, out int type, out int number);

        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void XPRMnifct_getfieldval(IntPtr ctx, int code,
            IntPtr recRef, int num, out XPRMalltypes val);

        /// <summary>
        /// Takes the same code, recRef and num as XPRMnifct_getfieldval, but with val by ref as
        /// input.
        /// </summary>
        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XPRMnifct_setfieldval(IntPtr ctx, int code,
            IntPtr recRef, int num, ref XPRMalltypes val);

        /* NIFCT functions not availabe in the interactive interface */
        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void XPRMnifct_fnlset(IntPtr ctx, IntPtr set);
        /// <summary>
        /// XPRMnifct_beginarrinit and XPRMnifct_endarrinit take the same tab, and endarrinit also
        /// takes an int status.
        /// </summary>
        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XPRMnifct_beginarrinit(IntPtr ctx, IntPtr tab);
        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int XPRMnifct_endarrinit(IntPtr ctx, IntPtr tab, int status);
        /// <summary>
        /// errmsg is passed as UTF-8 together with an int error code.
        /// </summary>
        [DllImport("xprmdn-c-helper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void XPRMnifct_setioerrmsg(IntPtr ctx,
                        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Mosel.AsUtf8")] string errmsg,
                        int errcode);
    }
}
