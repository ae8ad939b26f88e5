using System;
using System.IO;

namespace Mosel
{
    /// <summary>
    /// Representation of the Mosel environment. Registers with this object need to
    /// be locked until the resource is disposed.
    /// </summary>
    internal class MoselEnvironment
    {

        /// <summary>
        /// True only between a successful native init and Dispose.
        /// </summary>
        private bool            moselInitialized;
        /// <summary>
        /// Number of registered XPRM instances; the engine is finished when it drops back to zero.
        /// </summary>
        private int             xprmCount;
        /// <summary>
        /// The .NET binding layer; null once the environment is disposed.
        /// </summary>
        private mmDotNet        mmdotnet;

        /* Constructor.
         */
        private MoselEnvironment()
        {
            /* Simply initialize Mosel and connect the mmdotnet layer.
             */
            moselInitialized = false;
            // Fields are reset before init so that a failed construction leaves them inactive.
            mmdotnet = null;
            // Register increments this after construction.
            xprmCount = 0;
            // At most one environment may exist in the process at a time.
            if (env != null)
                throw new XPRMException("Mosel environment already exists!");
            // Zero and 32 both count as success; any other status throws a licence error.
            int rt = DllImports.XPRMinit();
            // Throwing here leaves the static env unset, so a later Register retries.
            if (rt != 0 && rt != 32)
            {
                // No prefix, so only the engine's licence message is used.
                throw XPRM.getLicenseError(null);
            }
            // Set only after a successful init, so Dispose calls finish only for an engine that
            // was started.
            moselInitialized = true;
            // Created last, so binding is possible only after the engine is up.
            mmdotnet = new mmDotNet();
        }


        /* Destructor.
         */
        ~MoselEnvironment()
        {
            // Finalizer path; the flag makes finish run at most once.
            Dispose();
        }

        /// <summary>
        /// Get the synchronization object.
        /// </summary>
        internal object SyncObject
        {
            get
            {
                // A static lock shared by all instances and by Register.
                return syncObject;
            }
        }


        /// <summary>
        /// Returns true if the Mosel environment has been initialized.
        /// </summary>
        public bool IsActive
        {
            get {
                // Becomes false again after Dispose.
                return moselInitialized;
            }
        }
     
        /// <summary>
        /// Disposes the Mosel environment. The Mosel environment can be reinitialized
        /// after a call to this function.
        /// </summary>
        public void Dispose()
        {
            // Shares the lock with Register and Deregister, so finishing cannot race a new
            // registration.
            lock(syncObject)
            {
                // Cleared first so that Bind and Unbind see a disposed environment.
                mmdotnet = null;
                // Finishing is guarded so that Dispose can be called again safely.
                if (moselInitialized)
                {
                    // Shuts down the native engine.
                    DllImports.XPRMfinish();
                }
                // Marks the environment inactive after shutdown.
                moselInitialized = false;
            }
        }
        
        /// <summary>
        /// Deregisters an XPRM object from the environment. If no XPRM objects are
        /// registered after the call, the environment is finished.
        /// </summary>
        public void Deregister(XPRM xprm)
        {
            // A count already at zero is left unchanged, so extra deregistrations are ignored.
            lock (syncObject) {
                // Only a positive count is decremented.
                if (xprmCount > 0) {
                    // The last instance to leave finishes the engine.
                    if (--xprmCount == 0) {
                        // Finishes the native engine.
                        Dispose();

                        /* Clear static reference. */
                        env = null;
                    }
                }
            }
        }
        
        /// <summary>
        /// Registers an XPRM object with the environment. The call will
        /// initialize the environment if it hasn't been done already.
        /// </summary>
        public static MoselEnvironment Register(XPRM xprm) {

            /* Enter the sync block.
             */
            lock (syncObject) {

                /* Create a new environment if required.
                 */
                if (env == null)
                    env = new MoselEnvironment();

                /* Increment instance count and return environment.
                 */
                env.xprmCount++;

                // Every caller gets the same shared environment.
                return env;
            }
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
        internal void Bind(string name, object obj)
        {
            // Throws if the environment has already been disposed, because mmdotnet is then null.
            lock(syncObject)
            {
                // Binding under an existing name is handled by the binding layer.
                mmdotnet.Bind(name, obj);
            }
        }
        
        /// <summary>
        /// Ends a binding of a .NET object.
        /// </summary>
        internal void Unbind(string name)
        {
            // Tolerates a disposed environment so that cleanup paths can always call it.
            lock(syncObject)
            {
                // Unbinding is skipped once the binding layer has been cleared.
                if (mmdotnet != null)
                    mmdotnet.Unbind(name);
            }
        }

        /// <summary>
        /// Static, so all instances and all environments share one lock.
        /// </summary>
        private static object syncObject = new Object();
        /// <summary>
        /// The single live environment; reset to null when the last XPRM deregisters.
        /// </summary>
        private static MoselEnvironment env = null;

    }
}
