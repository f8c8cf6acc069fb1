using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace CrtImplementationDetails
{
    /// <summary>
    /// Functions declared to be called when the domain is unloaded so that unmanaged code
    /// of the assembly can be uninitialized properly even if DLL_PROCESS_DETACH is not called
    /// </summary>
    internal class ModuleUninitializer : System.Collections.Stack
    {
        /// <summary>
        /// One static lock is shared by registration and the unload callback, so handlers are never
        /// added while they are being called.
        /// </summary>
        private static object @lock = new object();

        /// <summary>
        /// Add a delegate to be called during appdomain unloading.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool acquiredLock = false;
            // The lock is taken inside a constrained region so that it is released in finally even
            // under asynchronous exceptions.
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref acquiredLock);

                // The delegate is prepared ahead of time so that it can run during unload without
                // JIT compilation.
                RuntimeHelpers.PrepareDelegate(handler);
                this.Push(handler);
            }
            finally
            {
                if (acquiredLock)
                {
                    Monitor.Exit(@lock);
                }
            }
        }

        internal static ModuleUninitializer _ModuleUninitializer;

        [System.Security.SecurityCritical]
        static ModuleUninitializer()
        {
            _ModuleUninitializer = new ModuleUninitializer();

        }

        [System.Security.SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler d = new EventHandler(SingletonDomainUnload);
            // Subscribing to both events runs cleanup for a domain unload as well as for process
            // exit. If both events are raised, handlers may run twice.
            AppDomain.CurrentDomain.DomainUnload += d;
            AppDomain.CurrentDomain.ProcessExit += d;
        }

        /// <summary>
        /// Calls all handlers added through AddHandler.
        /// </summary>
        /// <remarks>
        /// This is called when the DomainUnload and ProcessExit events are raised.
        /// </remarks>
        [System.Runtime.ConstrainedExecution.PrePrepareMethod]
        [System.Security.SecurityCritical]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool acquiredLock = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref acquiredLock);
                // Enumerating the stack yields the most recently added handler first, so cleanup
                // runs in reverse order of registration.
                foreach (EventHandler handler in this)
                {
                    handler(source, arguments);
                }
            }
            finally
            {
                if (acquiredLock)
                {
                    Monitor.Exit(@lock);
                }
            }
        }
    }
}
