using System.Collections.Generic;

namespace TelneVia.Models
{
    /// <summary>One row of the background-App Manager's rule table:
    /// "when a process named X runs, set its priority class and
    /// efficiency mode".</summary>
    public class ProcessRule
    {
        public string ExeName { get; set; } = "";                 // e.g. "chrome.exe"
        public RulePriority Priority { get; set; } = RulePriority.Normal;
        /// <summary>
        /// When AffinityCores is empty, the process's affinity is left as it is.
        /// </summary>
        public bool EfficiencyMode { get; set; }                   // Power Throttling opt-in per rule
        // Optional CPU-core restriction. EMPTY = don't touch affinity;
        // populated = restrict the process to exactly these 0-based core indices.
        public List<int> AffinityCores { get; set; } = new();
        /// <summary>
        /// Rules are disabled through this flag rather than by removing them.
        /// </summary>
        public bool Enabled { get; set; } = true;

        // UI-facing affinity summary (e.g. "Affinity unchanged" / "Cores 2,3").
        public string AffinityDisplay
            => AffinityCores.Count == 0 ? "Affinity unchanged" : "Cores " + string.Join(",", AffinityCores);
        // UI-facing priority summary.
        public string PriorityDisplay => Priority switch
        {
            RulePriority.Idle => "Idle",
            RulePriority.BelowNormal => "Below Normal",
            RulePriority.AboveNormal => "Above Normal",
            RulePriority.High => "High",
            _ => "Normal",
        };
    }
}
