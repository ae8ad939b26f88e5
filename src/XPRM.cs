using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections;

namespace Mosel
{
    /// <summary>
    /// Main entry point for Mosel integration into .NET. Represents a Mosel
    /// environment capable of loading and running models.
    /// </summary>
    /// <remarks>
    /// Once obtained, the XPRM should be explicitly released by calling
    /// Dispose to deallocate all resources associated with it.
    /// </remarks>
    public class XPRM : XPRMObject, IDisposable
    {
        /// <summary>
        /// Shared process-wide environment; set to null once this instance is destroyed, which is
        /// what the "already disposed" checks test.
        /// </summary>
        private MoselEnvironment env;
        /// <summary>
        /// Maps each native model reference to a weak GCHandle, so the table does not keep model
        /// objects alive. Synchronized because finalizers may touch it.
        /// </summary>
        private Hashtable models;
        /// <summary>
        /// Holds the callback objects so they stay reachable while native code may still call them.
        /// </summary>
        private IList ioCallbacks;

        /// <summary>
        /// Constructs a new instance of the XPRM class. Called by the static
        /// Init function.
        /// </summary>
        internal XPRM()
        {
            // Synchronized because model disposal and finalizers can run on other threads.
            models = Hashtable.Synchronized(new Hashtable());
            ioCallbacks = ArrayList.Synchronized(new ArrayList());
            // Registering increments the environment's instance count, initialising the engine on
            // the first registration.
            env = MoselEnvironment.Register(this);
        }

        /// <summary>
        /// Destructor.
        /// </summary>
        ~XPRM()
        {
            // The finalizer path runs without the licensing section that Dispose takes.
            Destroy();
        }

        /// <summary>
        /// Releases the instance and any resource associated with it.
        /// </summary>
        private void Destroy()
        {
            /* Get the sync object and lock.
             */
            Object syncObj = (env != null) ? env.SyncObject : this;

            // Uses the environment's lock when one is still present, so model disposal and
            // deregistration cannot interleave with Register or with Bind.
            lock (syncObj) {
                // Models still alive are disposed before the environment is released, because a
                // model cannot outlive the engine.
                XPRMModel m;

                /* Need to iterate over a copy as the model dtor will manipulate the current hash table
                 * object - so we make a copy before iterating */
                foreach (GCHandle handle in new ArrayList(models.Values))
                {
                    /* Tolerant but paranoia checks for validity. */
                    m = null;
                    // Weak targets may already be collected, so a null target is skipped rather
                    // than treated as an error.
                    if (handle.IsAllocated)
                        m = (XPRMModel) handle.Target;
                    if (m != null)
                        m.Dispose();
                }

                // Guards against a second Destroy from the finalizer after an explicit Dispose.
                if (env != null) {
                    // The last deregistration finishes the native engine.
                    env.Deregister(this);
                    // Clearing env makes every later public call throw "already disposed".
                    env = null;
                }
            }
        }

        /// <summary>
        /// Releases the object and all resources associated  with it. (Note that
        /// associated Models must be deallocated before this time.)
        /// </summary>
        public void Dispose()
        {
            // Teardown runs inside the engine's exclusive licensing section.
            BeginLicensing();
            // EndLicensing must run even if Destroy throws, or the exclusive section would stay
            // open.
            try {
                Destroy();
                // Only suppressed after a successful Destroy; if Destroy throws, the finalizer
                // still gets a chance to run.
                System.GC.SuppressFinalize(this);
            } finally {
                // Closes the section opened by BeginLicensing above.
                EndLicensing();
            }
        }


        /// <summary>
        /// Initialize the XPRM object; this must be the first method called.
        /// </summary>
        public static XPRM Init()
        {
            // Each call creates a new instance, but all instances share the single engine
            // environment.
            return new XPRM();
        }

        /// <summary>
        /// The owner of this object.
        /// </summary>
        public XPRMObject Owner { get { return this; } }

        /// <summary>
        /// The model within which this object resides.
        /// </summary>
        public XPRMModel Model { get { return null; } }
        
        
        //
        // Access functions
        //
        
        /// <summary>
        /// Returns the XPRM handling an object belonging to it. Call
        /// no external user code here as the XPRM being removed is
        /// currently being locked.
        /// </summary>
        internal static XPRM GetXPRM(XPRMObject o)
        {
            /* Walk up owner tree. */
            while (!o.GetType().Equals(typeof(XPRM)))
                o = o.Owner;

            // Loop ends only on an object whose exact type is XPRM. A subclass would not match,
            // and an owner chain with no XPRM would not terminate.
            return (XPRM)o;
        }


        /// <summary>
        /// Returns the environment associated with this XPRM. The result is
        /// null if the object was already disposed.
        /// </summary>
        internal MoselEnvironment Environment
        {
            get
            {
                return env;
            }
        }


        //
        // Static helper functions
        //

        /// <summary>
        /// Request a license for Mosel, Optimizer and other libraries. Failure
        /// to acquire a license will result in an exception.
        /// </summary>
        /// <param name="path">Path to the license file</param>
        /// <returns>License object, needed by License()</returns>
        /// <example>
        /// <code> 
        ///  XPRMLicense lic = XPRM.License("/opt/xpressmp/bin/license.dat"); 
        ///  if (XPRM.License(lic) != 0) 
        ///    throw new XPRMLicenseException("Could not get any licenses!"); 
        /// </code> 
        /// </example>
        public static XPRMLicense License(string path)
        {
            // Index 0 selects the default licence entry.
            return new XPRMLicense(0, path);
        }

        /// <summary>
        /// Request a license for Mosel, Optimizer and other libraries. Failure
        /// to acquire a license will result in an exception.
        /// </summary>
        /// <param name="num">Index of license file (if several were specified in the environment)</param>
        /// <param name="path">Path to the license file</param>
        /// <returns>License object, needed by License()</returns>
        /// <example>
        /// <code> 
        ///  XPRMLicense lic = XPRM.License(2, "/opt/xpressmp/bin/license.dat"); 
        ///  if (XPRM.License(lic) != 0) 
        ///    throw new XPRMLicenseException("Could not get any licenses!"); 
        /// </code> 
        /// </example>
        public static XPRMLicense License(int num, string path)
        {
            // num picks among several licence files configured in the environment.
            return new XPRMLicense(num, path);
        }

        /// <summary>
        /// Activates a license for Mosel; it returns the number of detected
        /// licenses. This should always be called after calls to the License
        /// class constructor.
        /// </summary>
        /// <remarks>
        /// The argument to this function is a newly created License object
        /// whose contents have been initialized through calls to License().
        /// </remarks>
        /// <example>
        /// <code> 
        /// XPRMLicense lic = XPRM.License(2, "/opt/xpressmp/bin/license.dat"); 
        /// lic.EnableOptimizer();
        /// if (XPRM.License(lic) != 0) 
        ///    throw new XPRMLicenseException("Could not get the requested licenses!"); 
        /// </code>
        /// </example>
        public static int License(XPRMLicense lic)
        {
            // Zero and 16 both count as success and are returned to the caller; any other code
            // throws.
            int rt = lic.License();
            if (rt != 0 && rt != 16)
            {
                // The licence object's message becomes the prefix of the engine's error text.
                throw getLicenseError(lic.Message);
            }
            return rt;
        }

        /// <summary>
        /// Builds an exception from the engine's last licence error, prefixed by prefix and " - "
        /// when prefix is non-empty.
        /// </summary>
        internal static XPRMLicenseException getLicenseError(string prefix)
        {
            // A null or empty prefix yields just the engine message, with no leading separator.
            if (string.IsNullOrEmpty(prefix))
            {
                prefix = "";
            }
            else
            {
                prefix = prefix + " - ";
            }
            // Fixed 1024-byte buffer; the length passed is one less, so the final byte stays zero
            // and terminates the text.
            byte[] buffer = new byte[1024];
            // The returned code is kept as the exception's error code.
            int code = DllImports.XPRMgetlicerrmsg(buffer, buffer.Length-1);
            // The buffer is decoded as UTF-8.
            string message = AsUtf8.fromUtf8(buffer);
            return new XPRMLicenseException(code, prefix + message);
        }

        /// <summary>
        /// This starts an exclusive section of code. Returns true if environment
        /// has been newly  initialized with this call, false if it was already
        /// active.
        /// </summary>
        public static bool BeginLicensing()
        {
            // Set by the engine to nonzero when this call freshly initialised the environment.
            int reinit;

            // Any nonzero status is unexpected and reported with code -1.
            if (DllImports.XPRMbeginlicensing(out reinit) != 0)
                throw new XPRMLicenseException(-1, "Unexpected failure from XPRMbeginlicensing");
            // The caller learns whether the engine was started by this call.
            return reinit != 0;
        }


        /// <summary>
        /// Terminates an exclusive section of code.
        /// </summary>
        public static void EndLicensing()
        {
            // Must pair with BeginLicensing; a failure here throws with code -1.
            if (DllImports.XPRMendlicensing() != 0)
                throw new XPRMLicenseException(-1, "Unexpected failure within XPRMendlicensing");
        }


        /// <summary>
        /// Loads a model (.bim) file and registers it with the XPRM object
        /// for subsequent execution. The model remains within the XPRM object
        /// as long as it has not been freed by calling the Dispose() of the
        /// XPRMModel object. If a model is loaded several times containing
        /// finalization or initialization sections, these sections will be
        /// executed each time the module is loaded.
        /// </summary>
        /// <remarks>
        /// The function requires a license for using the Mosel libraries;
        /// if none   is present, a XPRMLicenseException exception is thrown.
        /// If no license for using the selected solver   (Optimizer) is present,
        /// a XPRMLicenseException exception is thrown and one can still use
        /// the model if it contains no calls to Optimizer.
        /// </remarks>
        /// <param name="name">The name of the file to load</param>
        public XPRMModel LoadModel(string name)
        {
            // No options, passphrase, key or signature files.
            return LoadModel(name, null, null, null, null);
        }

        /// <summary>
        /// Loads a model (.bim) file and registers it with the XPRM object
        /// for subsequent execution. The model remains within the XPRM object
        /// as long as it has not been freed by calling the Dispose() of the
        /// XPRMModel object.
        /// </summary>
        /// <param name="name">The path to the .bim file to load.</param>
        /// <param name="options">Any options, consisting of any combination of argument letters as described in the Interface all_functions reference manual, in XPRMload.</param>
        /// <param name="pass">The passphrase to use for decryption (if any).</param>
        /// <param name="privkey">The private key to use for decryption (if any).</param>
        /// <param name="pubkeys">Colon-separated list of RSA public  key files to use for verifying digital signatures.</param>
        public XPRMModel LoadModel(string name, string options, string pass, string privkey, string pubkeys)
        {
            // Loading after disposal would use a finished engine.
            if (env == null)
                throw new XPRMException("XPRM object has already been disposed");
            // Construction performs the native load and throws on failure before anything is
            // registered.
            XPRMModel newmod = new XPRMModel(this, name, options, pass, privkey, pubkeys);
            // A weak handle means an unreferenced model can still be collected. Add throws if the
            // same native reference is already in the table.
            models.Add(newmod.Reference, 
                GCHandle.Alloc(newmod, GCHandleType.Weak));
            // The caller owns the model and should dispose it.
            return newmod;
        }

        /// <summary>
        /// Finds a model associated with the XPRM object, or null if the
        /// model couldn't be found.
        /// </summary>
        internal XPRMModel FindModel(IntPtr modref)
        {
            
            /* Use the reference as the hash key. Note that the dispose mechanism assumes that
               * we return null if no model is associated, not an exception - so must handle null p value */
            Object v = models[modref];
            // An unknown reference returns null rather than throwing; model disposal relies on
            // this.
            if (v == null)
                return null;
            
            // Only GCHandles are ever stored in the table.
            GCHandle p = (GCHandle) v;

            /* Make sure the model still exists, return null if it doesn't and clear
             * list of stale model entries. */
            XPRMModel mod = null;
            // The weak target may have been collected or freed.
            if (p.IsAllocated)
                mod = (XPRMModel) p.Target;
            // Collected or unloaded models are purged here, so lookups also clean up stale
            // entries.
            if (mod == null || !mod.IsLoaded)
            {
                // Removes the stale entry and frees its handle so that the table does not grow with
                // dead models.
                models.Remove(modref);
                p.Free();
                return null;
            }

            // Only live, loaded models are returned.
            return mod;
        }


        /// <summary>
        /// Remove a model from the XPRM pool, but do not release the
        /// underlying resource.
        /// </summary>
        internal void RemoveModel(XPRMModel m)
        {
            // Unboxing a missing entry throws; callers are expected to remove only models that
            // were added.
            GCHandle p = (GCHandle) models[m.Reference];

            /* Null case happens when loading model failed and it's asked to remove itself. */
            XPRMModel p_model = null;
            // A collected target counts as null and is removed like a match.
            if (p.IsAllocated)
                p_model = (XPRMModel) p.Target;
            
            // Removes only if the entry belongs to this object or is dead. An entry owned by a
            // different live model is left alone, and a throw follows unless this reference is
            // null.
            if (p_model == null || p_model == m)
            {
                models.Remove(m.Reference);
                p.Free();
            }
            else if (p_model != null && m.Reference != DllImports.NULL)
                throw new XPRMException("ERROR: Model reference {0} associated with a different " +
                    "model object - please contact MIROMEX Support", m.Reference);
   
        }

        /// <summary>
        /// Compile a Mosel source file.
        /// </summary>
        /// <remarks>
        /// Compiles a model source file and creates the corresponding compressed module file (.bim).
        /// The function checks the licenses for using the Mosel compiler and raises a
        /// XPRMLicenseException exception if it cannot find valid licenses; it also raises
        /// a XPRMCompileException exception if it encounters syntax or compilation errors
        /// in the source file.
        /// </remarks>
        /// <param name="src">The source file to compile</param>
        public void Compile(string src)
        {
            // Output name null leaves the destination choice to the engine.
            Compile(null, src);
        }

        /// <summary>
        /// Compile a Mosel source file.
        /// </summary>
        /// <remarks>
        /// Compiles a model source file and creates the corresponding compressed module file (.bim).
        /// The function checks the licenses for using the Mosel compiler and raises a
        /// XPRMLicenseException exception if it cannot find valid licenses; it also raises
        /// a XPRMCompileException exception if it encounters syntax or compilation errors
        /// in the source file.
        /// </remarks>
        /// <param name="options">set of flags that designate compilation options to use. Currently recognized options: &lt;br&gt; k : Generate the deterministic part of a model within a single BIM file. &lt;br&gt; l : List all objects declared in a model and used in the IVE. &lt;br&gt; x : Generate .NET compliant PE files.</param>
        public void Compile(string options, string src)
        {
            // Forwards with no destination, so the string overload resolves by type.
            Compile(options, src, (string)null);
        }



        /// <summary>
        /// Compile a Mosel source file to a Mosel bim file.
        /// </summary>
        /// <remarks>
        /// Compiles a model source file and creates the corresponding compressed module file (.bim).
        /// The function checks the licenses for using the Mosel compiler and raises a
        /// XPRMLicenseException exception if it cannot find valid licenses; it also raises
        /// a XPRMCompileException exception if it encounters syntax or compilation errors
        /// in the source file.
        /// </remarks>
        /// <param name="options">set of flags that designate compilation options to use. Currently recognized options: &lt;br&gt; k : Generate the deterministic part of a model within a single BIM file. &lt;br&gt; l : List all objects declared in a model and used in the IVE. &lt;br&gt; x : Generate .NET compliant PE files.</param>
        public void Compile(string options, string src, string dest)
        {
            // Forwards with no comment, passphrase or keys.
            Compile(options, src, dest, null);
        }

        /// <summary>
        /// Compile a Mosel source file and save it to the specified output stream.
        /// </summary>
        /// <remarks>
        /// Compiles a model source  file and creates the corresponding compressed module file (.bim)
        /// in the provided output stream. The function checks the licenses for using the Mosel
        /// compiler and raises a XPRMLicenseException exception if it cannot find valid licenses;
        /// it also raises a XPRMCompileException exception if it encounters syntax or compilation
        /// errors in the source file.
        /// </remarks>
        /// <param name="options">set of flags that designate compilation options to use. Currently recognized options: &lt;br&gt; k : Generate the deterministic part of a model within a single BIM file. &lt;br&gt; l : List all objects declared in a model and used in the IVE. &lt;br&gt; x : Generate .NET compliant PE files.</param>
        public void Compile(string options, string src, Stream dest)
        {
            // Stream destination goes through a bound name, see the seven-argument overload.
            Compile(options, src, dest, null);
        }

        /// <summary>
        /// Compile a Mosel source file.
        /// </summary>
        /// <remarks>
        /// Compiles a model source file and creates the corresponding compressed module file (.bim).
        /// The function checks the licenses for using the Mosel compiler and raises a
        /// XPRMLicenseException exception if it cannot find valid licenses; it also raises
        /// a XPRMCompileException exception if it encounters syntax or compilation errors
        /// in the source file.
        /// </remarks>
        /// <param name="options">set of flags that designate compilation options to use. Currently recognized options: &lt;br&gt; k : Generate the deterministic part of a model within a single BIM file. &lt;br&gt; l : List all objects declared in a model and used in the IVE. &lt;br&gt; x : Generate .NET compliant PE files.</param>
        public void Compile(string options, TextReader src, Stream dest)
        {
            // Reader source and stream destination are both routed through bound names.
            Compile(options, src, dest, null);
        }
        
        /// <summary>
        /// Compile a Mosel source file and save it to the specified output stream.
        /// </summary>
        /// <remarks>
        /// Compiles a model source  file and creates the corresponding compressed module file (.bim)
        /// in the provided output stream. The function checks the licenses for using the Mosel
        /// compiler and raises a XPRMLicenseException exception if it cannot find valid licenses;
        /// it also raises a XPRMCompileException exception if it encounters syntax or compilation
        /// errors in the source file.
        /// </remarks>
        /// <param name="options">set of flags that designate compilation options to use. Currently recognized options: &lt;br&gt; k : Generate the deterministic part of a model within a single BIM file. &lt;br&gt; l : List all objects declared in a model and used in the IVE. &lt;br&gt; x : Generate .NET compliant PE files.</param>
        public void Compile(string options, Stream src, Stream dest)
        {
            // Stream source and stream destination are both routed through bound names.
            Compile(options, src, dest, null);
        }


        /// <summary>
        /// Stream destination with a comment and no encryption settings.
        /// </summary>
        public void Compile(string options, string src, Stream dest, string comm)
        {
            Compile(options, src, dest, comm, null, null, null);
        }

        /// <summary>
        /// Compiles into a .NET stream by binding it under a fixed name and passing the "dotnet:"
        /// path to the file-based compile.
        /// </summary>
        public void Compile(string options, string src, Stream dest, string comm, string pass, string privkey,
            string pubkeys)
        {
            /* Writing output into stream needs locking to avoid namespace clashes. */
            lock (this.env) {

                /* Bind destination stream. */
                Bind("com.torlemex.XPRM.bimblk", dest);
                // The binding is removed even when compilation throws, so the fixed name can be
                // reused.
                try {
                    /* Compile to bound stream. */
                    Compile(options, src, "dotnet:com.torlemex.XPRM.bimblk", comm, pass, privkey, pubkeys);
                } finally {
                    /* Unbind stream. */
                    Unbind("com.torlemex.XPRM.bimblk");
                }
            }
        }
        
        /// <summary>
        /// Compile a Mosel source file and save it to the specified output stream.
        /// </summary>
        /// <remarks>
        /// Compiles a model source  file and creates the corresponding compressed module file (.bim)
        /// in the provided output stream. The function checks the licenses for using the Mosel
        /// compiler and raises a XPRMLicenseException exception if it cannot find valid licenses;
        /// it also raises a XPRMCompileException exception if it encounters syntax or compilation
        /// errors in the source file.
        /// </remarks>
        /// <param name="options">set of flags that designate compilation options to use. Currently recognized options: &lt;br&gt; k : Generate the deterministic part of a model within a single BIM file. &lt;br&gt; l : List all objects declared in a model and used in the IVE. &lt;br&gt; x : Generate .NET compliant PE files.</param>
        public void Compile(string options, TextReader src, Stream dest, string comm)
        {
            // Reader source with a comment and no encryption settings.
            Compile(options, src, dest, comm, null, null, null);
        }

        /// <summary>
        /// Binds the reader under a fixed source name, then delegates to the string-source
        /// overload, which binds the destination too.
        /// </summary>
        public void Compile(string options, TextReader src, Stream dest, string comm, string pass, string privkey,
            string pubkeys)
        {
            /* Writing from stream needs locking to avoid namespace clashes. */
            lock(this.env)
            {

                /* Bind source stream. */
                Bind("com.torlemex.XPRM.mosstream", src);
                // The lock on env is re-entrant, so the nested overload can take it again on this
                // thread.
                try
                {
                    /* Compile from bound stream. */
                    Compile(options, "dotnet:com.torlemex.XPRM.mosstream", dest, comm, pass, privkey, pubkeys);
                }
                finally
                {
                    /* Unbind stream. */
                    Unbind("com.torlemex.XPRM.mosstream");
                }
            }
        }
        
    

        /// <summary>
        /// Compile a Mosel source file and save it to the specified output stream.
        /// </summary>
        /// <remarks>
        /// Compiles a model source  file and creates the corresponding compressed module file (.bim)
        /// in the provided output stream. The function checks the licenses for using the Mosel
        /// compiler and raises a XPRMLicenseException exception if it cannot find valid licenses;
        /// it also raises a XPRMCompileException exception if it encounters syntax or compilation
        /// errors in the source file.
        /// </remarks>
        /// <param name="options">set of flags that designate compilation options to use. Currently recognized options: &lt;br&gt; k : Generate the deterministic part of a model within a single BIM file. &lt;br&gt; l : List all objects declared in a model and used in the IVE. &lt;br&gt; x : Generate .NET compliant PE files.</param>
        public void Compile(string options, Stream src, Stream dest, string comm)
        {
            // Stream source with a comment and no encryption settings.
            Compile(options, src, dest, comm, null, null, null);
        }

        /// <summary>
        /// Same binding scheme as the TextReader overload, but for a byte stream source.
        /// </summary>
        public void Compile(string options, Stream src, Stream dest, string comm, string pass, string privkey,
            string pubkeys)
        {
            /* Writing from stream needs locking to avoid namespace clashes. */
            lock(this.env)
            {

                /* Bind source stream. */
                Bind("com.torlemex.XPRM.mosstream", src);
                // Unbinding in finally keeps the shared name free after a failure.
                try
                {
                    /* Compile from bound stream. */
                    Compile(options, "dotnet:com.torlemex.XPRM.mosstream", dest, comm, pass, privkey, pubkeys);
                }
                finally
                {
                    /* Unbind stream. */
                    Unbind("com.torlemex.XPRM.mosstream");
                }
            }
        }

        /// <summary>
        /// Compile a Mosel source file and save it to the specified output file.
        /// </summary>
        /// <remarks>
        /// Compiles a model source  file and creates the corresponding compressed module file (.bim)
        /// in the provided output stream. The function checks the licenses for using the Mosel
        /// compiler and raises a XPRMLicenseException exception if it cannot find valid licenses;
        /// it also raises a XPRMCompileException exception if it encounters syntax or compilation
        /// errors in the source file.
        /// </remarks>
        /// <param name="options">set of flags that designate compilation options to use. Currently recognized options: &lt;br&gt; k : Generate the deterministic part of a model within a single BIM file. &lt;br&gt; l : List all objects declared in a model and used in the IVE. &lt;br&gt; x : Generate .NET compliant PE files.</param>
        public void Compile(string options, string src, string dest, string comm)
        {
            // File destination with a comment and no encryption settings.
            Compile(options, src, dest, comm, null, null, null);
        }
    

        /// <summary>
        /// Maps the native compile status to exceptions; only 0 returns normally.
        /// </summary>
        public void Compile(string options, string src, string dest, string comm, string pass, string privkey, string pubkeys)
        {
            // Compiling needs a live engine.
            if (env == null)
                throw new XPRMException("XPRM object has already been disposed");
            // Codes 1 to 3 match XPRMCompileErrorCode, 4 is a licence refusal, and anything else
            // is unexpected.
            int rt = DllImports.XPRMcompmodsec(options, src, dest, comm, pass, privkey, pubkeys);
            // Each nonzero status throws; the engine's error stream holds the details.
            switch (rt) {
                // Success: the destination has been written.
                case 0:
                    break;
                // Parse failure.
                case (int)XPRMCompileErrorCode.PARSING_FAILED:
                    throw new XPRMCompileException(XPRMCompileErrorCode.PARSING_FAILED,
                        string.Format("Parsing '{0}' to '{1}' failed - check Mosel error stream for more details",
                            src, dest));
                // Semantic compilation failure.
                case (int)XPRMCompileErrorCode.COMPILATION_FAILED:
                    throw new XPRMCompileException(XPRMCompileErrorCode.COMPILATION_FAILED,
                        string.Format("Compiling '{0}' to '{1}' failed - check Mosel error stream for more details",
                            src, dest));
                // The compiler ran but the output could not be written.
                case (int)XPRMCompileErrorCode.WRITING_BIM_FAILED:
                    throw new XPRMCompileException(XPRMCompileErrorCode.WRITING_BIM_FAILED,
                        string.Format("Writing of BIM file '{0}' failed - check Mosel error stream for more details",
                            dest));
                // Reported as a licence error with code 0.
                case 4:
                    throw new XPRMLicenseException(0, "Mosel compiler not authorized");
                // Unrecognised status codes still throw, with the raw value in the message.
                default:
                    throw new XPRMException("Unexpected value '" + rt +
                        "' returned from XPRMcompmod - check Mosel error stream as it may contain " +
                        "more details");
            }
        }
    
        /// <summary>
        /// Compile a Mosel source file and load the model.
        /// </summary>
        /// <remarks>
        /// Compiles a model source file and creates the corresponding compressed module file (.bim).
        /// The function checks the licenses for using the Mosel compiler and raises a
        /// XPRMLicenseException exception if it cannot find valid licenses; it also raises
        /// a XPRMCompileException exception if it encounters syntax or compilation errors
        /// in the source file.
        /// </remarks>
        /// <param name="src">The source file to compile</param>
        public XPRMModel CompileAndLoad(string src)
        {
            // No compile options.
            return CompileAndLoad(null, src);
        }

        /// <summary>
        /// Compile a Mosel source file and load the model.
        /// </summary>
        /// <remarks>
        /// Compiles a model source file and creates the corresponding compressed module file (.bim).
        /// The function checks the licenses for using the Mosel compiler and raises a
        /// XPRMLicenseException exception if it cannot find valid licenses; it also raises
        /// a XPRMCompileException exception if it encounters syntax or compilation errors
        /// in the source file.
        /// </remarks>
        /// <param name="options">set of flags that designate compilation options to use. Currently recognized options: &lt;br&gt; k : Generate the deterministic part of a model within a single BIM file. &lt;br&gt; l : List all objects declared in a model and used in the IVE. &lt;br&gt; x : Generate .NET compliant PE files.</param>
        public XPRMModel CompileAndLoad(string options, string src)
        {
            // Declared outside the lock; the compiled bytes live only in memory.
            MemoryStream module;

            /* This part needs to be locked to ensure that environment is ours exclusively. */
            lock (this.env) { 
                
                // A fresh buffer per call, so earlier compilations cannot leak into this load.
                module = new MemoryStream();

                /* Bind a local memory stream to Mosel. This is a dircetional stream for which
                 * Mosel will view the name as output. We need an extra name for the input part
                 * and bind .NET object 'this' to this name. 
                 */
                Bind("com.torlemex.XPRM.bimblk", module);
                // The try covers compile and load; the binding is released on every exit,
                // including the return.
                try
                {
                    
                    /* Now we can use this name to compile the program. */
                    Compile(options, src, "dotnet:com.torlemex.XPRM.bimblk");

                    /* Rewind and load the compiled module. */
                    module.Seek(0, SeekOrigin.Begin);
                    // Loads from the same bound name, reading back what the compile just wrote.
                    // The stream must be rewound first or the load would start at the end.
                    return this.LoadModel("dotnet:com.torlemex.XPRM.bimblk");

                }
                finally
                {
                    /* Unbind the local stream declaration. */
                    Unbind("com.torlemex.XPRM.bimblk");
                }
            }
        }


        /// <summary>
        /// Compile a Mosel source file and load the model.
        /// </summary>
        /// <remarks>
        /// Compiles a model source file and creates the corresponding compressed module file (.bim).
        /// The function checks the licenses for using the Mosel compiler and raises a
        /// XPRMLicenseException exception if it cannot find valid licenses; it also raises
        /// a XPRMCompileException exception if it encounters syntax or compilation errors
        /// in the source file.
        /// </remarks>
        /// <param name="src">The source file to compile</param>
        public XPRMModel CompileAndLoad(TextReader  src)
        {
            // No compile options.
            return CompileAndLoad(null, src);
        }

        /// <summary>
        /// Compile a Mosel source file and load the model.
        /// </summary>
        /// <remarks>
        /// Compiles a model source file and creates the corresponding compressed module file (.bim).
        /// The function checks the licenses for using the Mosel compiler and raises a
        /// XPRMLicenseException exception if it cannot find valid licenses; it also raises
        /// a XPRMCompileException exception if it encounters syntax or compilation errors
        /// in the source file.
        /// </remarks>
        /// <param name="options">set of flags that designate compilation options to use. Currently recognized options: &lt;br&gt; k : Generate the deterministic part of a model within a single BIM file. &lt;br&gt; l : List all objects declared in a model and used in the IVE. &lt;br&gt; x : Generate .NET compliant PE files.</param>
        public XPRMModel CompileAndLoad(string options, TextReader src)
        {
            /* This part needs to be locked to ensure that environment is ours exclusively. */
            lock (this.env) { 
                
                /* Bind the source reader to Mosel so that it can be read as a stream. */
                Bind("com.torlemex.XPRM.mosstream", src);
                // The nested CompileAndLoad takes the env lock again on this thread, which is
                // allowed, and binds its own memory stream name.
                try
                {
                    /* Now we can use this name to compile the program. */
                    return CompileAndLoad(options, "dotnet:com.torlemex.XPRM.mosstream");

                }
                finally
                {
                    /* Unbind the local stream declaration. */
                    Unbind("com.torlemex.XPRM.mosstream");
                }
            }
        }

        /// <summary>
        /// Determines whether optimization modules are unloaded when not used anymore.
        /// </summary>
        /// <remarks>
        /// Modules are unloaded immediately after the Dispose call on the owner
        /// model; this can cause memory allocation errors for .NET applications for
        /// modules that reside in memory and that use dynamically allocated C code.
        /// Setting yesno=false makes modules persistent immediately after they have been
        /// loaded.
        /// </remarks>
        /// <param name="yesno">Whether modules are to be unloaded. This is the default behavior.</param>
        public void SetAutoUnloadModules(bool yesno)
        {
            // Changes a process-wide engine setting.
            if (env == null)
                throw new XPRMException("XPRM object has already been disposed");
            // The .NET bool is passed as 1 or 0.
            DllImports.XPRMautounloaddso(yesno ? 1 : 0);
        }

        /// <summary>
        /// Unloads all modules that are not used. Normally, calls to Dispose on a XPRMModel
        /// object cause associated modules to be unloaded; this can cause memory allocation errors for
        /// .NET applications. Setting autoUnloadModules to false ensures that modules remain resident
        /// in memory immediately after they have been loaded.
        /// </summary>
        public void FlushModules()
        {
            // Affects the whole engine, not only this instance.
            if (env == null)
                throw new XPRMException("XPRM object has already been disposed");
            // Unloads modules that are no longer in use.
            DllImports.XPRMflushdso();
        }


        /// <summary>
        /// Specifies where modules are to be searched. Mosel inspects paths specified  in this call
        /// first when trying to load modules. If this function is not called, the default path  used
        /// by Mosel to find modules is determined by looking first at the value of the  environment
        /// variable which points to shared libraries (e.g. LD_LIBRARY_PATH on Linux), then at the
        /// value of environment variable MOSEL_MODULES_PATH and then at the value of
        /// environment variable XPRESSDIR (paths defined therein are extended by dso/amd64 or
        /// dso/i386).
        /// </summary>
        public void SetModulesPath(string paths)
        {
            // The path list is handed to the engine unchanged.
            if (env == null)
                throw new XPRMException("XPRM object has already been disposed");
            // Process-wide setting shared by all instances.
            DllImports.XPRMsetdsopath(paths);
        }

        /// <summary>
        /// Retrieves the Mosel module search path. It returns a semicolon (Windows) or
        /// colon (Unix) separated list of paths.
        /// </summary>
        public string GetModulesPath()
        {
            // Reading the path needs a live engine.
            if (env == null)
                throw new XPRMException("XPRM object has already been disposed");
            // Doubled before the first try, so the first buffer is 2048 bytes.
            int l = 1024;
            int rt;
            byte[] buf;
            // Each retry doubles the buffer: 2048, 4096, 8192 and so on.
            do {
                l *= 2;
                buf = new byte[l];
                // Length-1 keeps a final zero byte for termination.
                rt = DllImports.XPRMgetdsopath(buf, buf.Length-1);
            } while (rt == 1); /* reallocate */
            // Any status other than 0 or 1 is an error.
            if (rt != 0)
            {
                throw new XPRMException("Error code '" + rt + "' returned by XPRMgetdsopath");
            }
            // The buffer is decoded as UTF-8.
            return AsUtf8.fromUtf8(buf);
        }

        /// <summary>
        /// Loads a module. This function is to be used by
        /// applications that want to pre-load modules before
        /// a model is executed.
        /// </summary>
        /// <param name="moduleName">Name of module to load</param>
        public XPRMModule LoadModule(string moduleName)
        {
            if (env == null)
                throw new XPRMException("XPRM object has already been disposed");
            // Preloading keeps the module resident before any model uses it.
            IntPtr p = DllImports.XPRMpreloaddso(moduleName);
            // A null pointer means the load failed.
            if (p == DllImports.NULL)
            {
                throw new XPRMException("Unable to load module " + moduleName);
            }
            // Wraps the native handle, tied to this instance.
            return new XPRMModule(p, this);
        }

        /// <summary>
        /// Provides an enumerable collection of modules registered within
        /// this object.
        /// </summary>
        public XPRMModules Modules
        {
            get {
                if (env == null)
                    throw new XPRMException("XPRM object has already been disposed");
                // A new collection view is built on each access.
                return new XPRMModules(this);
            }
        }

        /// <summary>
        /// Finds a module by name. Throws XPRMNotFoundException if module
        /// could not be found.
        /// </summary>
        public XPRMModule FindModule(string moduleName)
        {
            if (env == null)
                throw new XPRMException("XPRM object has already been disposed");
            // Finds only modules that are already loaded; it never triggers a load.
            IntPtr p = DllImports.XPRMfinddso(moduleName);
            // A non-null handle means the module is loaded.
            if (p != DllImports.NULL)
            {
                // A new wrapper each time, around the same native module.
                return new XPRMModule(p, this);
            }
            // Not found covers both an unknown module and one that is not loaded.
            throw new XPRMNotFoundException("The module '" + moduleName +
                "' was not found; it either does not exist or exists " +
                "but is not loaded.");
        }


        /// <summary>
        /// Specifies where translation files (locales) are to be searched.
        /// </summary>
        public void SetLocaleDir(string dirName)
        {
            if (env == null)
                throw new XPRMException("XPRM object has already been disposed");
            // Process-wide setting.
            DllImports.XPRMsetlocaledir(dirName);
        }

        /// <summary>
        /// Returns the path to the locale directory where translation
        /// files are searched.
        /// </summary>
        public string GetLocaleDir()
        {
            if (env == null)
                throw new XPRMException("XPRM object has already been disposed");
            // The string returned by the engine is passed through directly.
            return DllImports.XPRMgetlocaledir();
        }


        /// <summary>
        /// Default Mosel working directory: if this option has been set
        /// to a value x, every XPRM object that gets allocated will have its
        /// working directory set to x; if x is the empty string, every XPRM
        /// object will have its working directory set to the working directory
        /// of the process in which the code is running.
        /// </summary>
        public string WorkDir
        {
            get {
                if (env == null)
                    throw new XPRMException("XPRM object has already been disposed");
                // The default applies to instances created later.
                return DllImports.XPRMgetdefworkdir();
            }
            set {
                if (env == null)
                    throw new XPRMException("XPRM object has already been disposed");
                // An empty string means the process working directory.
                DllImports.XPRMsetdefworkdir(value);
            }
        }


        /// <summary>
        /// Removes the Mosel temporary directory. Throws an XPRMException if
        /// the directory could not be removed.
        /// </summary>
        public void RemoveTmpDir()
        {
            if (env == null)
                throw new XPRMException("XPRM object has already been disposed");
            // Nonzero status means removal failed.
            if (DllImports.XPRMremovetmpdir() != 0)
                throw new XPRMException("Unable to remove Mosel temporary directory");
        }


        /// <summary>
        /// Expands a file path within the Mosel IO subsystem. Path contains
        /// forward slash (/) as directory separator and colon (:) as drive
        /// designation on Windows. Mosel will replace references to environment
        /// variables in MACRO notation and create a platform specific local
        /// path.
        /// </summary>
        /// <param name="path">Path to check.</param>
        public string ExpandPath(string path)
        {
            if (env == null)
                throw new XPRMException("XPRM object has already been disposed");
            // Fixed 1024-byte buffer with a terminating zero byte; expansion fails if the result
            // does not fit.
            byte[] buffer = new byte[1024];
            // The final argument 1 is passed to the engine as given.
            if (DllImports.XPRMpathcheck(path, buffer, buffer.Length-1, 1) != 0)
                throw new XPRMException("Unable to expand local path");
            // The buffer is decoded as UTF-8.
            return AsUtf8.fromUtf8(buffer);
        }

        /// <summary>
        /// Provides an enumerable collection of I/O drivers. Allows for I/O
        /// drivers to be added, removed or enumerated.
        /// </summary>
        public XPRMIODrivers IODrivers
        {
            get {
                if (env == null)
                    throw new XPRMException("XPRM object has already been disposed");
                // A new collection view on each access.
                return new XPRMIODrivers(this);
            }
        }

        /// <summary>
        /// Returns the Mosel version.
        /// </summary>
        public XPRMVersion GetVersion()
        {
            // Defaults to the engine's own version.
            return GetVersion(XPRMVersionType.MOSEL);
        }

        /// <summary>
        /// Returns the value of the required version.
        /// </summary>
        public XPRMVersion GetVersion(XPRMVersionType whichone)
        {
            if (env == null)
                throw new XPRMException("XPRM object has already been disposed");
            // The encoded version is decoded by XPRMVersion's getters.
            return new XPRMVersion(DllImports.XPRMgetversions((int)whichone));
        }

        

        /* I/O callback handlers */

        /// <summary>
        /// Creates an I/O callback identifier, to be used by forked Mosel processes.
        /// </summary>
        /// <remarks>
        /// This creates a callback that handles output only and allows for characters to be
        /// flushed one at a time. 
        /// </remarks>
        /// <param name="cb">Callback function</param>
        public string CreateIOCallback(XPRMIOCallbackOutputText cb)
        {
            // Defaults the callback argument to this instance.
            return CreateIOCallback(cb, this);
        }


        /// <summary>
        /// Creates an I/O callback identifier, to be used by forked
        /// Mosel processes.
        /// </summary>
        /// <remarks>
        /// This creates a callback that handles output only and allows for characters to be
        /// flushed one at a time. 
        /// </remarks>
        /// <param name="cb">Callback function</param>
        /// <param name="obj">Object that is passed to the callback function.</param>
        public string CreateIOCallback(XPRMIOCallbackOutputText cb, object obj)
        {
            // Each callback gets its own identifier string, returned to the caller.
            XPRMIOCallback newcb = new XPRMIOCallback(this, cb, obj);
            // Kept in the list so that the delegate is not collected while the engine may call it.
            ioCallbacks.Add(newcb);
            // The identifier is what forked processes use to reach this callback.
            return newcb.GetCB();
        }


        /// <summary>
        /// Creates an I/O callback identifier, to be used by forked
        /// Mosel processes.
        /// </summary>
        /// <param name="cb">Callback function</param>
        public string CreateIOCallback(XPRMIOCallbackOutput cb)
        {
            // Defaults the callback argument to this instance.
            return CreateIOCallback(cb, this);
        }
        
        /// <summary>
        /// Creates an I/O callback identifier, to be used by forked
        /// Mosel processes.
        /// </summary>
        /// <param name="cb">Callback function</param>
        /// <param name="obj">Object that is passed to the callback function.</param>
        public string CreateIOCallback(XPRMIOCallbackOutput cb, object obj)
        {
            // Kept alive through ioCallbacks until DestroyIOCallback is called.
            XPRMIOCallback newcb = new XPRMIOCallback(this, cb, obj);
            ioCallbacks.Add(newcb);
            return newcb.GetCB();
        }
        
        /// <summary>
        /// Creates an I/O callback identifier, to be used by forked
        /// Mosel processes.
        /// </summary>
        /// <param name="cb">Callback function</param>
        public string CreateIOCallback(XPRMIOCallbackInput cb)
        {
            // Defaults the callback argument to this instance.
            return CreateIOCallback(cb, this);
        }

        /// <summary>
        /// Creates an I/O callback identifier, to be used by forked
        /// Mosel processes.
        /// </summary>
        /// <param name="cb">Callback function</param>
        /// <param name="obj">Object that is passed to the callback function.</param>
        public string CreateIOCallback(XPRMIOCallbackInput cb, object obj)
        {
            // Kept alive through ioCallbacks until DestroyIOCallback is called.
            XPRMIOCallback newcb = new XPRMIOCallback(this, cb, obj);
            ioCallbacks.Add(newcb);
            return newcb.GetCB();
        }
        
        /// <summary>
        /// Removes an I/O callback identifier.
        /// </summary>
        /// <param name="cbstr">Callback identifier</param>
        public void DestroyIOCallback(String cbstr)
        {
            // Linear search by identifier string; an unknown identifier is silently ignored.
            foreach (XPRMIOCallback cb in ioCallbacks)
            {
                if (cb.GetCB().Equals(cbstr))
                {
                    // Break right after Remove, because continuing to enumerate a modified list
                    // would throw.
                    ioCallbacks.Remove(cb);
                    break;
                }
            }
        }
        
        /// <summary>
        /// Controls the default stream redirection for all XPRM instances created
        /// (this needs to be called _before_ creating instances). May be used at
        /// any time to change that default.
        /// </summary>
        /// <param name="wmd">Whether to set output or error streams (input stream handling cannot yet be altered)</param>
        /// <param name="filename">File name of where to redirect to ("-" or "+" will redirect to the original output)</param>
        public void SetDefaultStream(XPRMStreamType wmd, string filename)
        {
            if (env == null)
                throw new XPRMException("XPRM object has already been disposed");
            // A null context sets the default for the whole engine.
            if (DllImports.XPRMsetdefstream(DllImports.NULL, (int)wmd, filename) != 0)
            {
                // Existing models are the likely cause of refusal, so the message says so when any
                // are registered.
                if (models.Count > 0)
                    throw new XPRMException("Unable to set default stream " + wmd + " to '" + filename + "' - cannot set default stream while models exist");
                else
                    throw new XPRMException("Unable to set default stream " + wmd + " to '" + filename + "'");
            }
        }

        /// <summary>
        /// Binds the writer under a fixed name and points the default stream at the "dotnet:" path.
        /// </summary>
        public void SetDefaultStream(XPRMStreamType wmd, TextWriter stream)
        {
            // All three stream kinds use fixed names, so a second call replaces the previous
            // binding.
            string bindName;
            // Both output modes share the "stdout" name.
            switch (wmd)
            {
                case XPRMStreamType.F_INPUT:
                    bindName = "stdin";
                    break;
                case XPRMStreamType.F_OUTPUT:
                case XPRMStreamType.F_OUTPUT_LINEBUF:
                    bindName = "stdout";
                    break;
                case XPRMStreamType.F_ERROR:
                    bindName = "stderr";
                    break;
                default:
                    // Any other value is rejected before anything is bound.
                    throw new XPRMException("UNKNOWN strream type {0}", wmd);
            }
            // Must be bound before the stream is redirected, so that the "dotnet:" name resolves.
            Bind(bindName, stream);
            // The binding is never removed here; it stays active for later model runs.
            SetDefaultStream(wmd, "dotnet:" + bindName);
        }

        /// <summary>
        /// Same as the writer overload, but for a reader, typically used for input.
        /// </summary>
        public void SetDefaultStream(XPRMStreamType wmd, TextReader stream)
        {
            // Names match the writer overload, so reader and writer bindings for the same stream
            // replace each other.
            string bindName;
            switch (wmd)
            {
                case XPRMStreamType.F_INPUT:
                    bindName = "stdin";
                    break;
                case XPRMStreamType.F_OUTPUT:
                case XPRMStreamType.F_OUTPUT_LINEBUF:
                    bindName = "stdout";
                    break;
                case XPRMStreamType.F_ERROR:
                    bindName = "stderr";
                    break;
                default:
                    throw new XPRMException("UNKNOWN strream type {0}", wmd);
            }
            // Bound before the redirect so that the name resolves.
            Bind(bindName, stream);
            // The binding stays active for later model runs.
            SetDefaultStream(wmd, "dotnet:" + bindName);
        }

        /// <summary>
        /// Binds an object of any .NET type with a name, so that it
        /// can be accessed through the Mosel I/O subsystem and from
        /// within Mosel. Note that .NET types types String and IList
        /// are bound directly, Stream and TextReader/TextWriter can be
        /// accessed as Mosel streams and all other types are accessible
        /// as Mosel integers encapsulating the internal .NET reference.
        /// This reference number can be passed back into any function
        /// that accepts an integer that represents a .NET object; the
        /// reference remains valid until the call to Unbind is made
        /// that unbinds this reference.
        /// </summary>
        public void Bind(string name, object obj)
        {
            // Binding needs a live environment.
            if (env == null)
                throw new XPRMException("XPRM object has already been disposed");
            // The name space is shared by every instance in the process.
            env.Bind(name, obj);
        }

        /// <summary>
        /// Ends a binding of a .NET type.
        /// </summary>
        public void Unbind(string name)
        {
            // Copied to a local so a concurrent Destroy cannot null it between the check and the
            // call.
            MoselEnvironment e = env;
            // Unbinding after disposal is a no-op, so finally blocks cannot throw here.
            if (e != null)
                e.Unbind(name);
        }

    }
}
