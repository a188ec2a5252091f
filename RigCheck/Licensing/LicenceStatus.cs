namespace RigCheck.Licensing;

/// <summary>What we currently think this PC's licence is.</summary>
internal sealed record LicenceStatus(LicenceState State, LicenceLease? Lease, string Message)
{
    /// <summary>True when the licence state is active.</summary>
    public bool IsActive => State == LicenceState.Active;
}
