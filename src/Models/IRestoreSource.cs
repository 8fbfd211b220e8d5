/*
 * Describes a restore source by its path, existence, length and head SHA-256 hash.
 */
namespace TelneVia.Models;

internal interface IRestoreSource
{
    string Path { get; }
    bool Exists { get; }
    long Length { get; }
    string ComputeHeadSha256();
}
