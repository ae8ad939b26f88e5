/*
 * Wraps one managed I/O callback (byte output, text output or input) behind a native-callable
 * delegate and gives Mosel a "cb:" name built from that delegate's function pointer. Each
 * constructor sets one callback and its matching delegate, leaving the other two null. When native
 * code calls the delegate, the matching Direct method resolves the model when the model reference
 * is non-null, moves data between the native buffer and managed values, and passes the stored obj
 * to the user callback.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Mosel
{
    internal class XPRMIOCallback : XPRMObjectBase
    {
        private string cbname = null;
        private readonly object obj;

        private readonly XPRMIOCallbackOutput outputCallback = null;
        private readonly XPRMIOCallbackOutputText textOutputCallback = null;
        private readonly XPRMIOCallbackInput inputCallback = null;

        /// <summary>
        /// Holding the delegates in fields keeps them reachable as long as this object, so the
        /// function pointers handed out by GetCB stay valid for that time.
        /// </summary>
        private readonly DllImports.XPRMIOCallbackFunction outputDirectDelegate = null;
        private readonly DllImports.XPRMIOCallbackFunction textOutputDirectDelegate = null;
        private readonly DllImports.XPRMIOCallbackFunction inputDirectDelegate = null;

        internal XPRMIOCallback(XPRMObject owner, XPRMIOCallbackOutput cb, object obj)
            : base(owner)
        {
            this.obj = obj;
            outputCallback = cb;
            outputDirectDelegate = new DllImports.XPRMIOCallbackFunction(OutputCallbackDirect);
        }
        internal XPRMIOCallback(XPRMObject owner, XPRMIOCallbackOutputText cb, object obj)
            : base(owner)
        {
            this.obj = obj;
            textOutputCallback = cb;
            textOutputDirectDelegate = new DllImports.XPRMIOCallbackFunction(TextOutputCallbackDirect);
        }
        internal XPRMIOCallback(XPRMObject owner, XPRMIOCallbackInput cb, object obj)
            : base(owner)
        {
            this.obj = obj;
            inputCallback = cb;
            inputDirectDelegate = new DllImports.XPRMIOCallbackFunction(InputCallbackDirect);
        }

        ~XPRMIOCallback()
        {
        }

        internal string GetCB()
        {
            // The name is built once and cached. Because each constructor sets only one delegate,
            // FirstOrDefault picks that one; a pointer 0x7FF61A20 gives "cb:0x7FF61A20/0".
            if (cbname == null)
            {
                // use pointer of the first (direct call) delegate we can find
                DllImports.XPRMIOCallbackFunction[] cbObjs = new DllImports.XPRMIOCallbackFunction[]
				{
					outputDirectDelegate, textOutputDirectDelegate, inputDirectDelegate
				};
                var existingCbObjs = cbObjs.Where(cb => cb != null);

                IntPtr cbPtr = existingCbObjs.Select(cb => Marshal.GetFunctionPointerForDelegate(cb)).FirstOrDefault();
                cbname = string.Format("cb:0x{0:X}/0", (ulong) (long) cbPtr);
            }
            return cbname;
        }

        internal int OutputCallbackDirect(IntPtr modref, IntPtr reference, IntPtr buf, uint bufsize)
        {
            // The native bytes are copied into a new managed array before the callback runs, so
            // the callback may keep the array.
            byte[] result = new byte[bufsize];
            Marshal.Copy(buf, result, 0, (int) bufsize);
            XPRMModel model = null;
            if (modref != DllImports.NULL)
            {
                model = XPRM.GetXPRM(this).FindModel(modref);
            }
            outputCallback(model, obj, result);
            return 0;
        }

        internal int TextOutputCallbackDirect(IntPtr modref, IntPtr reference, IntPtr buf, uint bufsize)
        {
            // The text length comes from bufsize rather than from a terminating zero.
            string text = Marshal.PtrToStringAnsi(buf, (int) bufsize);
            XPRMModel model = null;
            if (modref != DllImports.NULL)
            {
                model = XPRM.GetXPRM(this).FindModel(modref);
            }
            textOutputCallback(model, obj, text);
            return 0;
        }

        internal int InputCallbackDirect(IntPtr modref, IntPtr reference, IntPtr buf, uint bufsize)
        {
            XPRMModel model = null;
            if (modref != DllImports.NULL)
            {
                model = XPRM.GetXPRM(this).FindModel(modref);
            }
            byte[] result = inputCallback(model, obj, bufsize);
            // At most bufsize bytes are copied back, and that count is returned: with bufsize 100,
            // a 30-byte result returns 30, while a 150-byte result is cut to 100.
            Marshal.Copy(result, 0, buf, (int) Math.Min(result.Length, bufsize));
            return (int) Math.Min(bufsize, result.Length);
        }
    }
}
