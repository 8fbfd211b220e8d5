/*
 * Gathers service-level value sets: probe method, eagerness, palette, crash-report consent,
 * receipt and check verdicts, boost mode, game genre, hosts categories, notifications, license
 * unbind outcomes, feedback sending, engine reads, identity sources and recovery writers.
 */
using System;

namespace TelneVia.Services;

public enum ProbeMethod { Auto, Icmp, TcpConnect }

public enum Eagerness { Conservative, Balanced, Aggressive }
public enum AccentPalette { Volt, Gold }

/// <summary>Crash-report consent: per-crash prompt, always send, or never send.</summary>
public enum CrashReportMode { Ask, Always, Never }

public enum ReceiptVerdict { NothingToVerify, Holding, PartiallyHolding, Regressed }

public enum ReceiptCheckKind { Indicator, PowerPlan, Timer }

public enum CheckVerdict { Holding, NotHolding, NotClaimed, Unreadable }

public enum BoostMode { Balanced, Aggressive, Extreme }

public enum GameGenre
{
    CompetitiveShooter,
    BattleRoyale,
    Moba,
    OnlineAaa,
    SinglePlayerAaa,
    Casual,
}

/// <summary>
/// HostsCategory bits combine, so choosing Fakenews and Porn gives 1 | 4 = 5, and None at 0 means
/// no category.
/// </summary>
[Flags]
public enum HostsCategory
{
    None = 0,
    Fakenews = 1,
    Gambling = 2,
    Porn = 4,
    Social = 8,
}

public enum NotifyCategory
{
    SelfUpdate,
    AppUpdates,
    DriverUpdates,
    License,
    Junk,
    Applied,
    Cleaned,
}

public enum NotifyPriority { Normal, High }

/// <summary>
/// Unknown is the zero value, so an UnbindOutcome that was never assigned reads as Unknown rather
/// than NotChanged.
/// </summary>
public enum UnbindOutcome
{
    Unknown,
    NotChanged,
    Released,
    NothingBound,
    LimitReached,
    KeyNotLinked,
    OnHold,
    BadCode,
    Locked,
    NotThisPc,
    KeyGone,
    KeyNotActive,
}

internal enum FeedbackKind { Bug, Feature, Feedback, Support }

internal enum SendState { NotSent, Unconfirmed, Sent }

internal enum StatusCheckOutcome { CouldNotCheck, Checked }

/// <summary>
/// NotRead is the zero default, kept separate from NoSignature, Incomplete and Ambiguous.
/// </summary>
public enum EngineReadOutcome { NotRead, Found, NoSignature, Incomplete, Ambiguous }

public enum EngineSourceKind { None, GameFiles, Catalog }

/// <summary>
/// NotIdentified is the zero default, so an identity with no source set reads as unidentified.
/// </summary>
internal enum IdentitySource
{
    NotIdentified,
    EmulatorWindowTitle,
    EmulatorPackageProcess,
    PcProcessName,
    FramesDetected,
}

internal enum RecoveryDisposition { Suppressed, Kept }

/// <summary>
/// Each member names one writer, and Unspecified is the zero default, so a record that never sets
/// its writer reads as Unspecified.
/// </summary>
internal enum RecoveryWriter
{
    Unspecified,
    BackupStoreInit,
    CatalogCacheSweep,
    NvidiaCacheDirInit,
    SessionMarker,
    StartupTaskSelfHeal,
    WerRepair,
    LocalDumpsRegister,
    UriSchemeRegister,
    HostsFileRepair,
    HarmfulWriteRepair,
    LegacyGuardianTaskCleanup,
    GuardianStart,
    UpdateCheck,
    AutoUpdateInstall,
    SelfUpdateVerdict,
    AnnouncementPoll,
    ReleaseBeacon,
    LicenseOnlineVerify,
    GameCatalogRefresh,
    GpnInit,
    WhatsNewStamp,
    SessionDeathReport,
    CrashReportDrain,
    AutoOverlay,
    BoostModeSave,
    BoostAnswersSave,
    MachineFallbackPersist,
    CageJournal,
    NeverCloseListSave,
    GameSessionRecord,
    EmulatorConfigWrite,
    FrameObservationStore,
    LeverTestReport,
    FeedbackReportSave,
    StartupTaskFirstRun,
}
