using System.IO;

namespace TelneVia.Services;

// Every sentence a recovery result can show a person, and which file wrote it.
internal sealed record RecoveryLedgerRow(
    RecoveryWriter Writer, RecoveryDisposition Disposition,
    string File, string Symbol, string[] Covers, string Rationale);
