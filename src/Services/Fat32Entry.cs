namespace TelneVia.Services;

/// <summary>
/// A FAT32 directory record as read by the walk. <see cref="FirstCluster"/> and
/// <see cref="ChainFollowed"/> describe what the chain walk actually resolved.
/// </summary>
internal sealed record Fat32Entry(string Name, string ParentPath, bool IsDeleted, bool IsDirectory,
    long Length, uint FirstCluster, int ClusterCount, bool HasLongName, bool NameComplete,
    bool FirstCharacterLost, bool ChainFollowed, bool ExtentFullyFree, bool AllocationChecked,
    DateTime? Modified, bool StartClusterAmbiguous = false);
