/*
 * Describes an extension to the host: author, name, minimum host version, its own version, licence
 * need and configuration files. ExtensionAttribute supplies these values.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace RallaVik.DMF.Extensibility
{
    [ComImport]
    [TypeIdentifier]
    [Guid("51698978-5CB7-46DE-9DCE-3183E307C0A6")]
    public interface IDMFExtension
    {
        string Author { get; }
        string Name { get; }
        string MinSupportedVersion { get; }
        string Version { get; }
        bool RequiresLicence { get; }
        string[] ConfigurationFiles { get; }
    }
}
