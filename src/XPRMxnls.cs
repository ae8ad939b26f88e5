// Custom Conversion and I/O integration

using System;

namespace Mosel
{
	//***************************************************************************
	// mmDotNet implementation of XNLS stream callbacks
	//***************************************************************************
	/// <summary>
    /// IODriver for .Net <see cref="System.IO.TextWriter"/>s
    /// </summary>
	internal class IODrv_DotNetStream_TextWriter : IODrv_DotNet
	{
		private readonly System.IO.TextWriter writer;

		/// <summary>
		/// Kept in a field so the delegate handed to XNLSopenconv stays reachable and is not
		/// collected while native code can still call it.
		/// </summary>
		private readonly AsUtf8.StreamCB cbOnWrite;
		private IntPtr stream;

		/// <summary>
        /// Last error, needed to raise exceptions that are thrown in the callbacks
        /// </summary>
		private Exception lastError = null;

		private IODrv_DotNetStream_TextWriter(mmDotNet mmdn, System.IO.TextWriter tw) : base(mmdn)
		{
			this.writer = tw;
			
			this.cbOnWrite = onWrite;
			// The stream converts data from the engine's encoding to wide chars (UTF-16); onWrite
			// then receives the converted bytes and passes them on to the TextWriter.
			this.stream = AsUtf8.XNLSopenconv(AsUtf8.XNLSenc.Wchar, AsUtf8.XNLSopt.Write | AsUtf8.XNLSopt.NoBom,
					this.cbOnWrite, System.IntPtr.Zero);
		}
		protected override Mosel.DllImports.CBData_Fcn_Init InitCallback
		{
			get { return null; }
		}

		internal static IODrv_DotNetStream_TextWriter open(mmDotNet mmdotnet, 
				System.IO.TextWriter tw, IntPtr ctx, ref int mode, string fname)
		{
			// Mode bit 2 means opened for writing; bit 1 means binary. A TextWriter accepts only
			// text output.
			if ((mode & DllImports.XPRM_F_WRITE) == 0)
				throw new XPRMException("Object '{0}' is a TextWriter; this cannot be opened for reading", fname);
			if ((mode & DllImports.XPRM_F_BINARY) != 0)
				throw new XPRMException("Object '{0}' is a TextWriter; only text data can be written to this object", fname);

			IODrv_DotNetStream_TextWriter iodrv = new IODrv_DotNetStream_TextWriter(mmdotnet, tw);
			
			// do NOT register this as a current I/O driver, as it is destroyed
			// after this opening operation
			return iodrv;
		}
		
		/// <summary>
		/// The conversion stream is closed before Flush so any data it still holds reaches the
		/// writer through onWrite first. The finally block clears the handle and closes the base
		/// even if either step throws.
		/// </summary>
		internal override int close(IntPtr ctx, int mode)
		{
			int res;
			try {
				if (this.stream != IntPtr.Zero) {
					AsUtf8.XNLScloseconv(System.IntPtr.Zero, this.stream);
				}
				writer.Flush();
			} finally {
				this.stream = IntPtr.Zero;
				res = base.close(ctx, mode);	
			}
			return res;
		}
		
		internal override int write(IntPtr ctx, byte[] bytebuf)
		{
			// A return of 0 means onWrite failed; the exception it stored in lastError is rethrown
			// here on the managed side.
			int res = AsUtf8.XNLSconvwrite(System.IntPtr.Zero, this.stream, bytebuf, (uint) bytebuf.Length);
			if (res == 0) {
				// by contract, first writing error is reported first
				throw lastError;
			}
			return res;
		}

		/// <summary>
		/// size counts bytes of UTF-16 data, so size / 2 chars are copied. An odd trailing byte
		/// would be dropped.
		/// </summary>
		private int onWrite(IntPtr ctx, IntPtr fd, IntPtr buf, uint size)
		{
			try {
				char[] bufchar = new char[size / 2];
				
				System.Runtime.InteropServices.Marshal.Copy(buf, bufchar, 0, bufchar.Length);
				writer.Write(bufchar);
				writer.Flush();
					// flush should be redundant, since it is flushed in close()
					// not flushing data can create nasty delays because this
					// needs to be flushed before spawning system() calls
					
				return 1;	// OK
			} catch (Exception ex) {
				// Exceptions must not cross the native callback boundary. The error is kept for
				// write() to rethrow, and 0 signals failure to XNLS.
				lastError = ex;
				return 0;	// XNLS_CSTATUS_ERROR
			}
		}
	}


	/// <summary>
    /// IODriver for .Net <see cref="System.IO.TextReader"/>s
    /// </summary>
	internal class IODrv_DotNetStream_TextReader : IODrv_DotNet
	{
		private System.IO.TextReader reader;

		/// <summary>
		/// Kept in a field so the delegate passed to native code stays alive for the stream's
		/// lifetime.
		/// </summary>
		private readonly AsUtf8.StreamCB cbOnRead;
		private IntPtr stream;

		/// <summary>
        /// Last error, needed to raise exceptions that are thrown in the callbacks
        /// </summary>
		private Exception lastError;

		private IODrv_DotNetStream_TextReader(mmDotNet mmdn, System.IO.TextReader tr) : base(mmdn)
		{
			this.reader = tr;
			
			this.cbOnRead = onRead;
			this.stream = AsUtf8.XNLSopenconv(AsUtf8.XNLSenc.Wchar, AsUtf8.XNLSopt.NoBom,
					this.cbOnRead, System.IntPtr.Zero);
		}
		protected override Mosel.DllImports.CBData_Fcn_Init InitCallback
		{
			get { return null; }
		}

		internal static IODrv_DotNetStream_TextReader open(mmDotNet mmdotnet, 
				System.IO.TextReader tr, IntPtr ctx, ref int mode, string fname)
		{
			// A TextReader accepts only text input: neither the write bit (2) nor the binary bit
			// (1) may be set.
			if ((mode & DllImports.XPRM_F_WRITE) != 0)
				throw new XPRMException("Object '{0}' is a TextReader; this cannot be opened for writing", fname);
			if ((mode & DllImports.XPRM_F_BINARY) != 0)
				throw new XPRMException("Object '{0}' is a TextReader; only text data can be read from this object", fname);

			IODrv_DotNetStream_TextReader iodrv = new IODrv_DotNetStream_TextReader(mmdotnet, tr);
			
			// do NOT register this as a current I/O driver, as it is destroyed
			// after this opening operation
			return iodrv;
		}
		
		internal override int close(IntPtr ctx, int mode)
		{
			int res;
			try {
				if (this.stream != IntPtr.Zero) {
					AsUtf8.XNLScloseconv(System.IntPtr.Zero, this.stream);
				}
			} finally {
				this.stream = IntPtr.Zero;
				res = base.close(ctx, mode);	
			}
			return res;
		}
		
		internal override int read(IntPtr ctx, byte[] buffer, uint size)
		{
			// A negative result means onRead failed; its stored exception is rethrown here.
			int res = AsUtf8.XNLSconvread(System.IntPtr.Zero, this.stream, buffer, size);
			if (res < 0) {
				// by contract, first reading error is reported first
				throw lastError;
			}
			return res;
		}

		/// <summary>
		/// Fills buf with at most size / 2 UTF-16 chars and returns the count in bytes. For
		/// example, size 10 reads up to 5 chars and returns 10 when all are read. A return of 0
		/// from Read means end of input.
		/// </summary>
		private int onRead(IntPtr ctx, IntPtr fd, IntPtr buf, uint size)
		{
			try {
				// A size of 0 or 1 gives an empty buffer, and this is reported as 0 bytes read.
				char[] bufchar = new char[(int) size / 2];
				if (bufchar.Length == 0) {
					// nothing to read, return.
					return 0;
				}
				
				int nbread = reader.Read(bufchar, 0, bufchar.Length);
				System.Runtime.InteropServices.Marshal.Copy(bufchar, 0, buf, nbread);

				return nbread * sizeof(char);
				
			} catch (Exception ex) {
				lastError = ex;
				// Any negative value reports the error to XNLS. read() then rethrows lastError.
				return -1;	// XNLS_CSTATUS_ERROR
			}
		}
	}
	
	
	//***************************************************************************
	// mmDotNet implementation of raw binary I/O on .Net streams
	//***************************************************************************
	/// <summary>
    /// IODriver for raw binary .Net <see cref="System.IO.Stream"/>s
    /// </summary>
	internal class IODrv_DotNetStream_Stream : IODrv_DotNet
	{
		private System.IO.Stream str;

		private IODrv_DotNetStream_Stream(mmDotNet mmdn, System.IO.Stream str) : base(mmdn)
		{
			this.str = str;
		}
		protected override Mosel.DllImports.CBData_Fcn_Init InitCallback
		{
			get { return null; }
		}

		internal static IODrv_DotNetStream_Stream open(mmDotNet mmdotnet, 
				System.IO.Stream str, IntPtr ctx, ref int mode, string fname)
		{
			// Bit 2 selects writing; otherwise the stream is opened for reading, so the matching
			// capability is checked.
			if ((mode & DllImports.XPRM_F_WRITE) != 0 && !str.CanWrite)
				throw new XPRMException("Stream '{0}' is a Stream that does not support writing", fname);
			if ((mode & DllImports.XPRM_F_WRITE) == 0 && !str.CanRead)
				throw new XPRMException("Stream '{0}' is a Stream that does not support reading", fname);

			IODrv_DotNetStream_Stream iodrv = new IODrv_DotNetStream_Stream(mmdotnet, str);
			
			// do NOT register this as a current I/O driver, as it is destroyed
			// after this opening operation
			return iodrv;
		}
		
		/// <summary>
		/// Flush only when the stream supports writing, since a read-only stream may reject Flush.
		/// </summary>
		internal override int close(IntPtr ctx, int mode)
		{
			if (str.CanWrite)
				this.str.Flush();
			return base.close(ctx, mode);
		}
		
		internal override int write(IntPtr ctx, byte[] bytebuf)
		{
			str.Write(bytebuf, 0, bytebuf.Length);
			// no need to forward the exception because Write cannot return 0 bytes when asked to write...
			// flush should be redundant, since it is flushed in close()
			// not flushing data can create nasty delays because this
			// needs to be flushed before spawning system() calls
			str.Flush();

			return 1;
		}

		internal override int read(IntPtr ctx, byte[] buffer, uint size)
		{
			// Reads up to buffer.Length bytes; the size argument is not used. A return of 0 means
			// end of stream.
			int nbread = str.Read(buffer, 0, buffer.Length);
				// in general, this is a blocking call unless EOS is reached, so
				// not expected to return 0...
			return nbread;
		}
	}


	//***************************************************************************
	// mmDotNet implementation of I/O driver for Initialization-from and
	// Initialization-to operations
	//***************************************************************************
	/// <summary>
    /// An XNLS input driver used for Initialization-from operations that wraps
    /// .Net delegates.
    /// </summary>
	internal class IODrv_DotNetInitFromCB : IODrv_DotNet
	{
		private XPRMInitializationFrom initFrom;
		
		private DllImports.CBData_Fcn_Init initcb_delegate;
	
		private XPRMModel model;
			// the current model, stored at I/O driver open time
	
		internal IODrv_DotNetInitFromCB(mmDotNet mmdotnet, 
				XPRMInitializationFrom initFrom, IntPtr ctx) : base(mmdotnet)
		{
			this.initFrom = initFrom;

			// Kept in a field so the native callback delegate is not garbage-collected while the
			// driver is in use.
			initcb_delegate = new DllImports.CBData_Fcn_Init(initfrom_cb);
			
			model = mmdotnet.GetCurrentModel(ctx);
		}
		
		internal static IODrv_DotNetInitFromCB open(mmDotNet mmdotnet, 
				XPRMInitializationFrom initFrom, IntPtr ctx,
				ref int mode, string fname)
		{
			// Bit 32 marks an initializations block. Opening is rejected outside one, or for
			// output (bit 2).
			if ((mode & DllImports.XPRM_F_INIT) == 0)
				throw new XPRMException("dotnet: XPRMInitializationFrom delegate may only be used within an initialisations-from block");
			if ((mode & DllImports.XPRM_F_WRITE) != 0)
				throw new XPRMException("dotnet: XPRMInitializationFrom delegate may only be used within an initialisations-from block");
			// The block bit is cleared and the binary bit set, so the engine hands data over
			// through the callback rather than as text.
			mode &= ~DllImports.XPRM_F_INIT;
			mode |= DllImports.XPRM_F_BINARY;
			
			return new IODrv_DotNetInitFromCB(mmdotnet, initFrom, ctx);
		}
		
		/// <summary>
        /// Acces to the XNLS_CBDATA callback itself
        /// </summary>
		protected override DllImports.CBData_Fcn_Init InitCallback
		{
			get { return initcb_delegate; }
		}
		
		/// <summary>
		/// Returns 0 when the delegate reports success and 1 otherwise. The label is decoded first
		/// so errors can name the line; until then it reads "&lt;unknown&gt;".
		/// </summary>
		private int initfrom_cb(IntPtr cbinit, IntPtr reference,
								IntPtr pLabel, int type, IntPtr obj)
		{
			string label = "<unknown>";
			try {
				label = AsUtf8.fromUtf8(pLabel);
				
				return initFrom(new XPRMInitializeContext(cbinit),
					label, new XPRMType(model, type))
				? 0
				: 1;
			} catch (Exception ex) {
				// The exception is rewrapped with the label to show which line failed, and the
				// original exception type is dropped.
				throw new XPRMException("{0} in line '{1}'", ex.Message, label);
			}
		}
	}


	/// <summary>
    /// An XNLS output driver used for Initialization-to operations that wraps
    /// .Net delegates.
    /// </summary>
	internal class IODrv_DotNetInitToCB : IODrv_DotNet
	{
		private XPRMInitializationTo initTo;
		
		private DllImports.CBData_Fcn_Init initcb_delegate;
	
		private XPRMModel model;
			// the current model, stored at I/O driver open time
	
		internal IODrv_DotNetInitToCB(mmDotNet mmdotnet, 
				XPRMInitializationTo initTo, IntPtr ctx) : base(mmdotnet)
		{
			this.initTo = initTo;

			initcb_delegate = new DllImports.CBData_Fcn_Init(initto_cb);
			
			model = mmdotnet.GetCurrentModel(ctx);
		}
		
		internal static IODrv_DotNetInitToCB open(mmDotNet mmdotnet, 
				XPRMInitializationTo initTo, IntPtr ctx,
				ref int mode, string fname)
		{
			// Valid only in an initializations-to block, which means block bit 32 and write bit 2
			// must both be set.
			if ((mode & DllImports.XPRM_F_INIT) == 0)
				throw new XPRMException("dotnet: XPRMInitializationTo delegate may only be used within an initialisations-to block");
			if ((mode & DllImports.XPRM_F_WRITE) == 0)
				throw new XPRMException("dotnet: XPRMInitializationTo delegate may only be used within an initialisations-to block");
			mode &= ~DllImports.XPRM_F_INIT;
			mode |= DllImports.XPRM_F_BINARY;
			
			return new IODrv_DotNetInitToCB(mmdotnet, initTo, ctx);
		}
		
		/// <summary>
        /// Acces to the XNLS_CBDATA callback itself
        /// </summary>
		protected override DllImports.CBData_Fcn_Init InitCallback
		{
			get { return initcb_delegate; }
		}
		
		private int initto_cb(IntPtr cbinit, IntPtr reference,
						IntPtr pLabel, int type, IntPtr obj)
		{
			string label = "<unknown>";
			try {
				label = AsUtf8.fromUtf8(pLabel);
				
				// obj points at a native value union; it is copied into a managed struct and
				// converted according to type before being passed to the delegate.
				return initTo(label, XPRMValue.MakeValue(model, type,
						 (DllImports.XPRMalltypes) System.Runtime.InteropServices.Marshal.PtrToStructure(
									obj, typeof(DllImports.XPRMalltypes))))
				? 0
				: 1;
			} catch (Exception ex) {
				throw new XPRMException("{0} in line '{1}'", ex.Message, label);
			}
		}
	}


	//***************************************************************************
	// mmDotNet implementation for my inventive 'dotnetraw' I/O driver  
	//***************************************************************************

	/// <summary>
    /// Flags of the I/O driver that reads and writes Xpress-MP integers, reals, and strings to .Net data structures
    /// </summary>
	internal struct DotNetRawFlags
	{
		public bool noindex;
		public bool all;

		public DotNetRawFlags(DotNetRawFlags flg)
		{
			this.noindex = flg.noindex;
			this.all = flg.all;
		}
	}

	internal class IODrv_DotNetRaw : IODrv
	{
		/// <summary>
        /// The default flags passed to 'dotnetraw' the moment the I/O driver is opened
        /// </summary>
		private DotNetRawFlags default_flags;

		internal IODrv_DotNetRaw(mmDotNet mmdn, DotNetRawFlags flags) : base(mmdn)
		{
			this.default_flags = flags; 
		}

		internal static IODrv_DotNetRaw open(mmDotNet mmdotnet, 
				IntPtr ctx, ref int mode, string fname)
		{
			// dotnetraw only handles labelled records from initializations blocks. The block bit
			// is cleared once it has been checked.
			if ((mode & DllImports.XPRM_F_INIT) == 0)
				throw new XPRMException("dotnetraw: I/O driver may only be used within an initializations block");

			mode &= ~DllImports.XPRM_F_INIT;
			
			// prepare default flags
			DotNetRawFlags dflags = default(DotNetRawFlags);
			dflags.noindex = false;
			dflags.all = false;
			       
			// parse particular flags
			DotNetRawFlags flags = ParseInitializationFlags(fname, dflags);
			
			IODrv_DotNetRaw iodrv = new IODrv_DotNetRaw(mmdotnet, flags);
			// Registered globally, keyed by its native pointer, because unlike the stream drivers
			// it lives beyond the open call and must be found again by later callbacks.
			IODrv.CurrentIODrivers[iodrv.Pointer] = iodrv;
				// I/O driver is not tied to a mmDotNet object!
			
			return iodrv;
		}


		// a regular expression that can recognise lines (i.e., labels) of the form
		//
		// [flags,]binding[(indices)]
		//
		// The indices are optional.
		private static System.Text.RegularExpressions.Regex LABEL_PARSER = new System.Text.RegularExpressions.Regex(
			@"^\s*([^(]+,)?(\S[^(]*(?:\(.*\))?)\s*$");

		/// <summary>
		/// Group 1 is an optional flags prefix ending in a comma and appearing before any "(".
		/// Group 2 is the binding path with optional indices. For example, "noindex,x(i)" gives
		/// flags "noindex," and path "x(i)".
		/// </summary>
		private void ParseInitializationLabel(IntPtr ctx, string label,
				out object boundObj, out ValueAccessor fieldAccessor, out DotNetRawFlags flags)
		{
			System.Text.RegularExpressions.Match match = LABEL_PARSER.Match(label);
			if (!match.Success)
				throw new XPRMException("dotnetraw I/O driver did not understand line '{0}'", label);
			
			string flagsString = match.Groups[1].Value;
			string bindingPath = match.Groups[2].Value;

			// Per-line flags are added on top of the defaults given at open time. They can switch
			// flags on but never off.
			flags = ParseInitializationFlags(flagsString, default_flags);
			boundObj = mmdotnet.GetBoundObject(mmdotnet.GetCurrentModel(ctx), bindingPath, out fieldAccessor);
		}

		private static DotNetRawFlags ParseInitializationFlags(string flagsString, DotNetRawFlags default_flags)
		{
			DotNetRawFlags flags = new DotNetRawFlags(default_flags);
			if (flagsString == null)
				flagsString = "";

			// e.g: "noindex,all,..."
			string[] flags_array = flagsString.Split(new Char[] {','});

			foreach (string flag in flags_array)
			{
				// Empty entries, such as the one produced by the trailing comma in "noindex,", are
				// ignored. Any other unknown word throws.
				string trimmedFlag = flag.Trim().ToLower(); // case-insensitive flags!
				if (trimmedFlag.Equals("noindex"))
					flags.noindex = true;
				else if (trimmedFlag.Equals("all"))
					flags.all = true;
				else if (! trimmedFlag.Equals(""))	// tolerate spurious ","es
					throw new XPRMException("Unrecognised flag '{0}' passed to dotnetraw I/O driver in flags list '{1}'", trimmedFlag, flagsString);
			}

			return flags;
		}

		/// <summary>
		/// For each record the engine is told that the data was written directly: the address is
		/// set to zero and the number of values read is reported.
		/// </summary>
		internal unsafe override int initfrom(IntPtr ctx, int nbrec, string[] labelsArray, int[] types,
									IntPtr* pAddrsArray, int* pNbReadArray)
		{
			foreach (int i in System.Linq.Enumerable.Range(0, nbrec))
			{
				string label = labelsArray[i];
				int type = types[i];
				IntPtr addr = pAddrsArray[i];

				try
				{
					object boundObj; ValueAccessor fieldAccessor;
					DotNetRawFlags flags;
					ParseInitializationLabel(ctx, label, out boundObj, out fieldAccessor, out flags);

					// this code is shared with the dotnetext I/O driver
					int nbRead = XPRMTypeInitializer.InitFrom(ctx, addr, type, boundObj, fieldAccessor, flags);
					
					// write out parameters
					pAddrsArray[i] = IntPtr.Zero;
					pNbReadArray[i] = nbRead;
				}
				catch (XPRMException ex)
				{
					// Only XPRMException is rewrapped with the label; other exceptions propagate
					// unchanged.
					throw new XPRMException("{0} in line '{1}'", ex.Message, label);
				}
			}
			return 0;
		}

		internal unsafe override int initto(IntPtr ctx, int nbrec,
										string[] labels, int[] types,
										IntPtr* pAddrsArray)
		{
			foreach (int i in System.Linq.Enumerable.Range(0, nbrec))
			{
				string label = labels[i];
				int type = types[i];
				IntPtr addr = pAddrsArray[i];

				try
				{
					object boundObj; ValueAccessor fieldAccessor;
					DotNetRawFlags flags;
					ParseInitializationLabel(ctx, label, out boundObj, out fieldAccessor, out flags);

					// this code is shared with the dotnetext I/O driver
					XPRMTypeInitializer.InitTo(ctx, addr, type, boundObj, fieldAccessor, flags);

					// no values to read out; all writing operations are done at this time.
					pAddrsArray[i] = IntPtr.Zero;
				}
				catch (XPRMException ex)
				{
					throw new XPRMException("{0} in line '{1}'", ex.Message, label);
				}
			}
			return 0;
		}
	}
}
