/*
 * Defines an immutable record for one directory entry, holding its name, parent path, size,
 * cluster extent, validation flags and an optional modification time.
 */
using System;
using System.Collections.Concurrent;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
namespace TelneVia.Services;
/// <summary>
/// As a positional record it compares by value; Modified may be null, and DeclaresEmpty is the only
/// parameter callers may omit, defaulting to false.
/// </summary>
internal sealed record ExFatEntry(string Name, string ParentPath, bool IsDeleted, bool IsDirectory,
                                   long Length, uint FirstCluster, int ClusterCount,
                                   bool ContiguousByFormat, bool ChecksumValid,
                                   bool NameHashValid, bool ExtentFullyFree, bool AllocationChecked,
                                   DateTime? Modified, bool DeclaresEmpty = false);
