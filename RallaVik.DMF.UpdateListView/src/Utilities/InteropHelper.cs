using RallaVik.DMF.Interop;
using Microsoft.SharePoint.Client;
using Microsoft.Win32;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace RallaVik.DMF.UpdateListView.Utilities
{
    internal static class InteropHelper
    {
        private const string DmfInstallLocationKeyName = "Location";
        private const string DmfInstallLocationSoftwareRoot = @"Software\RallaVik\DMF";

        internal static async Task<ClientContext> GetAuthenticatedContextAsync(string webUrl)
        {
            // The resolver must be hooked before the companion authentication types load.
            AssemblyResolver.EnsureAssemblyResolver();
            return await AuthenticationManager.GetAuthenticatedContextAsync(webUrl);
        }

        internal static async Task<HttpClient> GetAuthenticatedHttpClientAsync(string hostUrl)
        {
            AssemblyResolver.EnsureAssemblyResolver();
            return await AuthenticationManager.GetAuthenticatedHttpClientAsync(hostUrl);
        }

        internal static string GetDmfInstallLocation()
        {
            // try the registry first
            var location = GetInstallLocationFromRegistry();
            // if something was written to the registry, return it
            if (InteropDllExistsAtDirectory(location)) return location;

            // if the registry returned empty or invalid data,
            // it may be that we are running in AnyCPU in VS debug (i.e. 64-bit VS),
            // or there is a registry issue. In this case, use the location of the registered COM object.
            return GetInstallLocationFromRegisteredComObject();
        }

        /// <summary>
        /// A folder counts only when it holds the interop assembly, so a stale registry value is
        /// rejected.
        /// </summary>
        private static bool InteropDllExistsAtDirectory(string directory)
        {
            return !string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory) && File.Exists(Path.Combine(directory, "RallaVik.DMF.Interop.dll"));
        }

        private static string GetInstallLocationFromRegistry()
        {
            // for 32-bit (x86) and 64-bit
            var registryViews = new[] { RegistryView.Registry32, RegistryView.Registry64 };
            foreach (RegistryView view in registryViews)
            {
                try
                {
                    using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var dmfKey = localMachine.OpenSubKey(DmfInstallLocationSoftwareRoot, false))
                    {
                        var location = dmfKey?.GetValue(DmfInstallLocationKeyName, string.Empty)?.ToString();
                        if (!string.IsNullOrWhiteSpace(location)) return location;
                    }
                }
                catch (Exception) { }
            }
            return string.Empty;
        }

        private static string GetInstallLocationFromRegisteredComObject()
        {
            try
            {
                // The type of a registered class is the runtime's generic COM wrapper, so the DLL is
                // read from the registration's code base. Throws if the class is not registered or
                // has no code base; the catch then returns empty.
                using (var server = Registry.ClassesRoot.OpenSubKey(@"CLSID\{0BE89FA7-FA65-4a34-99D8-8CFFF87FD9F1}\InprocServer32"))
                {
                    // get the location of the DLL
                    return new FileInfo(new Uri((string)server.GetValue("CodeBase")).LocalPath).DirectoryName;
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
                return string.Empty;
            }
        }
    }
}
