/*
 * Loads assemblies the runtime cannot find by looking in the product install folder. A single
 * private instance, built the first time Current is read, records that folder once and subscribes
 * to the app domain's AssemblyResolve event. Callers use EnsureAssemblyResolver to make sure this
 * has happened before they touch types from that folder. Disposing the instance unsubscribes the
 * handler.
 */
using System;
using System.IO;
using System.Reflection;

namespace RallaVik.DMF.UpdateListView.Utilities
{
    internal class AssemblyResolver : IDisposable
    {
        private bool _disposed = false;
        private readonly string _dmfInstallPath;

        /// <summary>
        /// Initialised with the type, so the handler is registered at most once per app domain.
        /// </summary>
        private static AssemblyResolver Current { get; } = new AssemblyResolver();

        private AssemblyResolver()
        {
            // store the DMF location in a member var because we can't call InteropHelper.GetDmfInstallLocation() from within AssemblyResolve
            // because it causes an infinite loop
            _dmfInstallPath = InteropHelper.GetDmfInstallLocation();
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolve;
        }

        private Assembly AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                AssemblyName assemblyName = new AssemblyName(args.Name);
                string dllFullPath = Path.Combine(_dmfInstallPath, assemblyName.Name + ".dll");
                return File.Exists(dllFullPath) ? Assembly.LoadFile(dllFullPath) : null;
            }
            catch (Exception e)
            {
                Logging.LogException(e);
                return null;
            }
        }

        /// <summary>
        /// Reading Current forces the singleton, and with it the handler, into existence; the
        /// returned value carries no other information.
        /// </summary>
        internal static bool EnsureAssemblyResolver() => Current != null;

        #region IDisposable implementation

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~AssemblyResolver() => Dispose(false);

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed & disposing)
            {
                AppDomain.CurrentDomain.AssemblyResolve -= AssemblyResolve;
            }
            _disposed = true;
        }

        #endregion
    }
}
