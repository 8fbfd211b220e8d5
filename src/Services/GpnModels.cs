/*
 * Holds detection reason flags, handshake waits, redundancy tiers, survey states, test slots and
 * tunnel test outcomes.
 */
using System;

namespace TelneVia.Services;

/// <summary>
/// Reasons combine as bits, so View | Engaged gives 5.
/// </summary>
[Flags]
public enum GpnDetectReason
{
    None = 0,
    View = 1,
    AutoProbe = 2,
    Engaged = 4,
    BoundaryWatch = 8,
    Run = 16,
}

internal enum HandshakeWait { NotAuthorized, Fresh, Abandoned }

public enum RedundancyTier { Single, Dup2 }

internal enum SurveyState { Pending, Measured, NoReply }

internal enum TestSlot { FrontRunner, Predicted, OtherRegion, NextByRank }

internal enum TunnelTestOutcome
{
    Unexplained,
    Measured,
    NoSeat,
    TunnelFailed,
    NotAuthorized,
    Stopped,
}
