namespace TelneVia.Services
{
    /// <summary>
    /// Outcome of reverting a recorded set of Defender policy changes.
    /// </summary>
    public readonly record struct DefenderRevertResult(
        int OnRecord,
        int Reverted,
        int NotConfirmed,
        int ChangedSince,
        bool RecordUnreadable = false,
        bool Interrupted = false,
        bool RecordSetAside = false)
    {
        /// <summary>
        /// True when the record was readable and processed in full, and every
        /// entry on it was either reverted or found changed since.
        /// </summary>
        public bool AllAccountedFor =>
            !RecordUnreadable && !RecordSetAside && !Interrupted && NotConfirmed == 0;
    }
}
