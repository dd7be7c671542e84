/*
 * Keeps a stack of cleanup handlers and runs them when the application domain unloads or the
 * process exits. The static constructor creates the single instance, which subscribes
 * SingletonDomainUnload to both events; AddHandler pushes under a shared lock, and the unload
 * method runs every stored handler under that same lock. Handlers run in reverse order of
 * registration because they are read from a stack, and nothing pops them.
 */
namespace CrtImplementationDetails
{
    using System;
    using System.Collections;
    using System.Runtime.CompilerServices;
    using System.Runtime.ConstrainedExecution;
    using System.Security;
    using System.Threading;

    internal class ModuleUninitializer : Stack
    {
        /// <summary>
        /// Shared by AddHandler and SingletonDomainUnload, so a push from another thread can't
        /// interleave with the handler run.
        /// </summary>
        private static object @lock;
        internal static ModuleUninitializer _ModuleUninitializer;
        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool flag = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                // flag becomes true only once the lock is held, so the finally block exits the
                // monitor only when it was actually entered.
                Monitor.Enter(@lock, ref flag);
                // Prepares the handler in advance for its later call inside the constrained region
                // of SingletonDomainUnload.
                RuntimeHelpers.PrepareDelegate(handler);
                Push(handler);
            }
            finally
            {
                if (flag)
                {
                    Monitor.Exit(@lock);
                }
            }
        }

        [SecurityCritical]
        static ModuleUninitializer()
        {
            @lock = new object();
            _ModuleUninitializer = new ModuleUninitializer();
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            AppDomain.CurrentDomain.DomainUnload += SingletonDomainUnload;
            AppDomain.CurrentDomain.ProcessExit += SingletonDomainUnload;
        }

        [SecurityCritical]
        [PrePrepareMethod]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            IEnumerator enumerator = null;
            IDisposable disposable;
            EventHandler eventHandler = null;
            bool flag = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref flag);
                enumerator = GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        eventHandler = (EventHandler)enumerator.Current;
                        // A handler that throws ends the loop and the rest don't run; the finally
                        // blocks still dispose the enumerator and release the lock.
                        eventHandler(source, arguments);
                    }
                }
                finally
                {
                    disposable = enumerator as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
            }
            finally
            {
                if (flag)
                {
                    Monitor.Exit(@lock);
                }
            }
        }
    }
}
