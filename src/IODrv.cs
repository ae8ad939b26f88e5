using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Mosel
{
	/// <summary>
	/// Internal base class for Mosel I/O drivers.
	/// </summary>
	internal abstract class IODrv : IDisposable
	{
		protected mmDotNet mmdotnet;
		protected GCHandle Handle;

		internal IODrv(mmDotNet mmdn)
		{
			mmdotnet = mmdn;
			// A normal GCHandle keeps this object reachable while native code holds it, until
			// Dispose frees it.
			Handle = GCHandle.Alloc(this);
		}

		public virtual void Dispose()
		{
			// Calling Dispose twice makes the second Free throw InvalidOperationException.
			Handle.Free();
		}

		//	This must be synchronized if used in an application with multiple
		//	threads.
		protected static Hashtable CurrentIODrivers = Hashtable.Synchronized(new Hashtable());

		protected static IODrv GetIODrv(IntPtr ptr)
		{
			return (IODrv) CurrentIODrivers[ptr];
		}

		virtual public IntPtr Pointer { get { return (IntPtr) Handle; } }

		/// <summary>
		/// Exceptions must not cross into native code, so the message goes to the I/O context and
		/// errval is returned instead.
		/// </summary>
		static private T withSetioerr<T>(IntPtr ctx, T errval, Func<T> action)
		{
			try
			{
				return action();
			}
			catch (Exception e)
			{
				DllImports.XPRMnifct_setioerrmsg(ctx, e.Message, 255);
				return errval;
			}
		}

		internal static int close(IntPtr ctx, IntPtr stream, int mode)
		{
			return withSetioerr(ctx, 1, () =>
			                                {
			                                    IODrv h = GetIODrv(stream);
			                                    // Unregisters before close runs, so the stream
			                                    // cannot be found again even if close throws.
			                                    CurrentIODrivers.Remove(stream);
			                                    // An unknown stream gives null here, and the
			                                    // resulting NullReferenceException becomes error 1.
			                                    return h.close(ctx, mode);
			                                });
		}

		virtual internal int close(IntPtr ctx, int mode)
		{
			Dispose();
			return 0;
		}

		internal static int read(IntPtr ctx, IntPtr stream, byte[] buffer, uint size)
		{
			return withSetioerr(ctx, -1, () =>
			                             {
			                                 IODrv h = GetIODrv(stream);
			                                 return h.read(ctx, buffer, size);
			                             });
		}

		virtual internal int read(IntPtr ctx, byte[] buffer, uint size)
		{
			throw new XPRMException("'read' operations are not supported on stream '{0}'", GetType().Name);
		}

		internal static int write(IntPtr ctx, IntPtr stream, byte[] buffer, uint size)
		{
			return withSetioerr(ctx, -1, () =>
			                             {
			                                 IODrv h = GetIODrv(stream);
			                                 // The size argument is not passed on; the subclass
			                                 // uses buffer.Length.
			                                 return h.write(ctx, buffer);
			                             });
		}

		virtual internal int write(IntPtr ctx, byte[] buffer)
		{
			throw new XPRMException("'write' operations are not supported on stream '{0}'", GetType().Name);
		}

		unsafe internal static int initfrom(IntPtr ctx, IntPtr stream, int nbrec, IntPtr[] labelPtrs, int[] types, IntPtr* pAddrsArray, int* pNbReadArray)
		{
			// Looked up outside the try, so an unknown stream throws straight into the native
			// caller.
			IODrv h = GetIODrv(stream);
			try
			{
				// Labels are decoded from UTF-8; any label that cannot be read becomes null.
				string[] labels = AsUtf8.fromUtf8(labelPtrs);
				return h.initfrom(ctx, nbrec, labels, types, pAddrsArray, pNbReadArray);
			}
			catch (XPRMException e)
			{
				// XPRM errors show only their message; other exceptions below add the type and the
				// stack trace.
				DllImports.XPRMnifct_dispmsg(ctx, String.Format("An error occurred during 'initializations-from' : {0}\n", e.Message));
				return -1;
			}
			catch (Exception e)
			{
				var message_writer = new System.IO.StringWriter();
				message_writer.WriteLine("Unexpected exception occurred during initializations-from:");
				message_writer.WriteLine("Type={0}", e.GetType().Name);
				message_writer.WriteLine("Message={0}", e.Message);
				message_writer.WriteLine();
				message_writer.WriteLine("Stack trace");
				message_writer.WriteLine("===========");
				message_writer.WriteLine(e.StackTrace);
				message_writer.WriteLine();
				DllImports.XPRMnifct_dispmsg(ctx, message_writer.ToString());
				return -1;
			}
		}

		/// <remarks>
		/// labels contains all labels (null if particular label is not known statically).
		/// A zero-length array means it was not possible at all to decode the labels, so only local ones are used -
		/// this will be filtered in the DotNet subclass.
		/// 
		/// Strings are converted as Utf-8.
		/// </remarks>
		unsafe virtual internal int initfrom(IntPtr ctx, int nbrec, string[] labels, int[] types, IntPtr* adrsArray, int* nbreadArray)
		{
			throw new XPRMException("'initfrom' operations are not supported on stream '{0}'", GetType().Name);
		}

		unsafe internal static int initto(IntPtr ctx, IntPtr stream, int nbrec, IntPtr[] labelPtrs, int[] types, IntPtr* pAddrsArray)
		{
			// Looked up outside the try, as in initfrom.
			IODrv h = GetIODrv(stream);
			try
			{
				string[] labels = AsUtf8.fromUtf8(labelPtrs);
				return h.initto(ctx, nbrec, labels, types, pAddrsArray);
			}
			catch (XPRMException e)
			{
				DllImports.XPRMnifct_dispmsg(ctx, String.Format("An error occurred during 'initializations-to' : {0}\n", e.Message));
				return -1;
			}
			catch (Exception e)
			{
				var message_writer = new System.IO.StringWriter();
				message_writer.WriteLine("Unexpected exception occurred during initializations-to:");
				message_writer.WriteLine("Type={0}", e.GetType().Name);
				message_writer.WriteLine("Message={0}", e.Message);
				message_writer.WriteLine();
				message_writer.WriteLine("Stack trace");
				message_writer.WriteLine("===========");
				message_writer.WriteLine(e.StackTrace);
				message_writer.WriteLine();
				DllImports.XPRMnifct_dispmsg(ctx, message_writer.ToString());
				return -1;
			}
		}

		/// <remarks>
		/// labels contains all labels (null if particular label is not known statically).
		/// A zero-length array means it was not possible at all to decode the labels, so only local ones are used -
		/// this will be filtered in the DotNet subclass.
		/// 
		/// Strings are converted as Utf-8.
		/// </remarks>
		virtual internal unsafe int initto(IntPtr ctx, int nbrec, string[] labels, int[] types, IntPtr* pAddrsArray)
		{
			throw new XPRMException("'initto' operations are not supported on stream '{0}'", GetType().Name);
		}
	}

	/// <summary>
	/// Base for I/O drivers calling back to .NET.
	/// </summary>
	/// <remarks>
	/// This class contains the "read" component of \link #initfrom\endlink.
	/// The "write" component is in IODrv_DotNetModel since .NET is not able
	/// to call back to models (and thus it cannot be a work-around for COCO).
	/// </remarks>
	abstract internal class IODrv_DotNet : IODrv
	{
		private IntPtr cbdata = IntPtr.Zero;

		internal IODrv_DotNet(mmDotNet mmdn): base(mmdn) {}

		/// <summary>
		/// The base frees the GCHandle first, and then the native callback data is released once
		/// and the field is cleared.
		/// </summary>
		public override void Dispose()
		{
			base.Dispose();
			if (cbdata != IntPtr.Zero)
			{
				DllImports.s_cbdata_free(cbdata);
				cbdata = IntPtr.Zero;
			}
		}

		override public IntPtr Pointer
		{
			get
			{
				//double checked locking
				if (cbdata == IntPtr.Zero)
				{
					lock (this)
					{
						if (cbdata == IntPtr.Zero)
						{
							cbdata = DllImports.s_cbdata_create_init(InitCallback);
							if (cbdata == IntPtr.Zero)
								throw new XPRMException("Out of memory allocating s_cbdata");
						}
					}
				}
				return cbdata;
			}
		}

		abstract protected DllImports.CBData_Fcn_Init InitCallback { get; }

		internal static IODrv_DotNet open(mmDotNet mmdotnet, IntPtr ctx, ref int mode, string fname)
		{
			IODrv_DotNet h = null;

			// The file name selects the object that the current model bound under that name.
			object obj = mmdotnet.GetBoundObject(mmdotnet.GetCurrentModel(ctx), fname);
			// The checks go in order, TextWriter, TextReader, Stream and then the callback types,
			// and the first match wins for objects that are more than one of these.
			System.IO.TextWriter tw = obj as System.IO.TextWriter;
			if (h == null && tw != null)
				h = IODrv_DotNetStream_TextWriter.open(mmdotnet, tw, ctx, ref mode, fname);
			System.IO.TextReader tr = obj as System.IO.TextReader;
			if (h == null && tr != null)
				h = IODrv_DotNetStream_TextReader.open(mmdotnet, tr, ctx, ref mode, fname);
			System.IO.Stream s = obj as System.IO.Stream;
			if (h == null && s != null)
				h = IODrv_DotNetStream_Stream.open(mmdotnet, s, ctx, ref mode, fname);
			XPRMInitializationFrom iff = obj as XPRMInitializationFrom;
			if (h == null && iff != null)
				h = IODrv_DotNetInitFromCB.open(mmdotnet, iff, ctx, ref mode, fname);
			XPRMInitializationTo it = obj as XPRMInitializationTo;
			if (h == null && it != null)
				h = IODrv_DotNetInitToCB.open(mmdotnet, it, ctx, ref mode, fname);

			// A member path that leads to null gives a null obj, reported as of type 'null'.
			if (h == null)
				throw new XPRMException("object '{0}' is of type '{1}'; dotnet I/O driver can only accept objects of type: TextReader, TextWriter, Stream, XPRMInitializationFrom, XPRMInitializationTo", fname, obj == null ? "null" : obj.GetType().Name);

			// Registers under the native pointer, so the static read, write and close routines can
			// find this driver.
			CurrentIODrivers[h.Pointer] = h;
			return h;
		}
	}
}
