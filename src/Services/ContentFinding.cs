namespace TelneVia.Services;

/// <summary>
/// What a file's bytes were found to contain.
/// </summary>
/// <param name="Evidence">How the finding was established.</param>
/// <param name="Format">Format detected from the content.</param>
/// <param name="ReadInFull">true when the whole file was read.</param>
/// <param name="Sha256">Hash of the read bytes.</param>
/// <param name="HashedBytes">How many bytes were hashed.</param>
internal readonly record struct ContentFinding(
    ContentEvidence Evidence,
    string Format,
    bool ReadInFull,
    string Sha256,
    long HashedBytes);
