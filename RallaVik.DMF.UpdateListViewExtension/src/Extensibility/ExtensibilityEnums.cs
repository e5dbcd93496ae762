/*
 * Enums shared with the host, matched to the host's definitions by the TypeIdentifier scope and
 * name rather than by assembly. TreeModes, TreeItemTypes and BasePermissions are bit flags, where
 * each member is one bit and All or FullMask combine them. InsertPosition is a plain two-value
 * choice.
 */
using System;
using System.Runtime.InteropServices;

namespace RallaVik.DMF.Extensibility
{

    /// <summary>
    /// All = 31 is 1|2|4|8|16, so it includes every mode; for example, SharePoint | Recents is 9.
    /// </summary>
    [Flags]
    [TypeIdentifier("58ec1461-2129-4db5-8690-9b4d2f63a537", "RallaVik.DMF.Extensibility.TreeModes")]
    [Guid("FBB158CE-B016-4927-A6AF-CB97C4591419")]
    public enum TreeModes
    {
        SharePoint = 1,
        Favourites = 2,
        AddFavourite = 4,
        Recents = 8,
        Search = 16,
        All = 31,
    }

    /// <summary>
    /// All = 32767 is 2^15 - 1, which sets bits 0 to 14, that is, every member from WebApplication
    /// (1) through HubSite (16384). A single type is tested with (value &amp; Library) == Library.
    /// </summary>
    [Flags]
    [TypeIdentifier("58ec1461-2129-4db5-8690-9b4d2f63a537", "RallaVik.DMF.Extensibility.TreeItemTypes")]
    [Guid("A306015E-1768-44FA-8042-E38DE57AD08D")]
    public enum TreeItemTypes
    {
        None = 0,
        WebApplication = 1,
        SiteCollection = 2,
        Site = 4,
        Library = 8,
        Folder = 16,
        DocumentSet = 32,
        MetadataNavigationFolderGroup = 64,
        MetadataNavigationTaxonomyTerm = 128,
        MetadataNavigationTaxonomyTermSet = 256,
        MetadataNavigationContentType = 512,
        MetadataNavigationContentTypeGroup = 1024,
        MetadataNavigationChoice = 2048,
        MetadataNavigationChoiceGroup = 4096,
        Servers = 8192,
        HubSite = 16384,
        All = 32767,
    }

    /// <summary>
    /// Backed by ulong because members reach 2^62 (EnumeratePermissions). FullMask is 2^63 - 1,
    /// every bit but the highest. EmptyMask sets no bits, so a test such as (mask &amp; EmptyMask)
    /// == EmptyMask passes for any mask.
    /// </summary>
    [TypeIdentifier("58ec1461-2129-4db5-8690-9b4d2f63a537", "RallaVik.DMF.Extensibility.BasePermissions")]
    [Guid("1A802A6D-3F1F-47D8-BB68-0C5D011D9C69")]
    [Flags]
    public enum BasePermissions : ulong
    {
        AddAndCustomizePages = 262144uL,
        AddDelPrivateWebParts = 268435456uL,
        AddListItems = 2uL,
        AnonymousSearchAccessList = 8192uL,
        AnonymousSearchAccessWebLists = 2147483648uL,
        ApplyStyleSheets = 1048576uL,
        ApplyThemeAndBorder = 524288uL,
        ApproveItems = 16uL,
        BrowseDirectories = 67108864uL,
        BrowseUserInfo = 134217728uL,
        CancelCheckout = 256uL,
        CreateAlerts = 549755813888uL,
        CreateGroups = 16777216uL,
        CreateSSCSite = 4194304uL,
        DeleteListItems = 8uL,
        DeleteVersions = 128uL,
        EditListItems = 4uL,
        EditMyUserInfo = 1099511627776uL,
        EmptyMask = 0uL,
        EnumeratePermissions = 4611686018427387904uL,
        FullMask = 9223372036854775807uL,
        ManageAlerts = 274877906944uL,
        ManageLists = 2048uL,
        ManagePermissions = 33554432uL,
        ManagePersonalViews = 512uL,
        ManageSubwebs = 8388608uL,
        ManageWeb = 1073741824uL,
        Open = 65536uL,
        OpenItems = 32uL,
        UpdatePersonalWebParts = 536870912uL,
        UseClientIntegration = 68719476736uL,
        UseRemoteAPIs = 137438953472uL,
        ViewFormPages = 4096uL,
        ViewListItems = 1uL,
        ViewPages = 131072uL,
        ViewUsageData = 2097152uL,
        ViewVersions = 64uL,
    }

    /// <summary>
    /// Not a flags enum; Before is 0, so it is also the default value.
    /// </summary>
    [Guid("4CDA59D7-684F-40D7-B873-13BF0D917CC6")]
    [TypeIdentifier("58ec1461-2129-4db5-8690-9b4d2f63a537", "RallaVik.DMF.Extensibility.InsertPosition")]
    public enum InsertPosition
    {
        Before = 0,
        After = 1,
    }
}
