namespace TelneVia.Services;

/// <summary>
/// One parsed MFT file record.
/// </summary>
internal sealed record NtfsEntry(string Name, string ParentPath, int RecordNumber, bool IsDeleted,
    bool IsDirectory, long Length, uint FirstCluster, int ClusterCount,
    bool IsResident, byte[]? ResidentData, bool SingleRun, bool FixupsValid,
    bool ExtentFullyFree, bool AllocationChecked, DateTime? Modified,
    long ParentRecord = 0, int ParentSequence = 0,
    IReadOnlyList<(long LCN, long Length)>? Runs = null,
    bool HasAttributeList = false, bool DeclaresEmpty = false);
