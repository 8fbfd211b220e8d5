/*
 * Holds an immutable trust result with optional location and principal strings.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using DiagProcess = System.Diagnostics.Process;

namespace TelneVia.Services
{
    /// <summary>
    /// Both strings default to null when omitted.
    /// </summary>
    internal readonly record struct InstallTrustVerdict(
        InstallTrust      Trust,
        string?           Location  = null,
        string?           Principal = null);
}
