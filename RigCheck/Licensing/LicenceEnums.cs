/*
 * Internal enumerations for activation outcomes and licence states, with explicit values so each
 * member's number stays fixed.
 */
namespace RigCheck.Licensing;

internal enum ActivationKind
{
    Activated = 0,
    InUse = 1,
    UnknownKey = 2,
    Revoked = 3,
    MoveLimit = 4,
    Offline = 5,
    Rejected = 6,
}

internal enum LicenceState
{
    Active = 0,
    NotActivated = 1,
    NeedsConnection = 2,
    ClockWrong = 3,
    UpdatesEnded = 4,
    Moved = 5,
    Revoked = 6,
}
