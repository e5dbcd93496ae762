/*
 * The host tree seen by a command: the tree exposes its selected item, and a command reads that
 * item's type flags and path.
 */
using System.Runtime.InteropServices;

namespace RallaVik.DMF.Extensibility
{
    [ComImport]
    [Guid("71ACFB98-1DAF-4E46-8F62-90630FE7BBAE")]
    [TypeIdentifier]
    public interface IDMFTreeViewItem
    {
        TreeItemTypes BaseItemType { get; }
        string Path { get; }
    }

    [ComImport]
    [Guid("D815D989-1FDA-48B3-9DF6-BFCFB1EE71C9")]
    [TypeIdentifier]
    public interface IDMFTreeView
    {
        IDMFTreeViewItem SelectedItem { get; }
    }
}
