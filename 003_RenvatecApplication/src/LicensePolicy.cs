using Renvatec.Domain;

namespace Renvatec.Application;

/// <summary>
/// Viewing and exporting existing records are always allowed; every other capability needs an
/// allowing state, unexpired time or open grace, and an explicit entitlement.
/// </summary>
public sealed class LicensePolicy : ILicensePolicy
{
    public bool IsAllowed(Capability capability, LicenseSnapshot snapshot, DateTimeOffset now, out string reason)
    {
        if (capability is Capability.ViewExistingRecords or Capability.ExportExistingRecords)
        {
            reason = string.Empty;
            return true;
        }

        // A missing ExpiresAt counts as not expired.
        bool notExpired = snapshot.Plan == LicensePlan.Permanent || snapshot.ExpiresAt is null || snapshot.ExpiresAt > now;
        bool graceAvailable = snapshot.State is LicenseState.RefreshGrace or LicenseState.OfflineGrace
            && snapshot.GraceEndsAt > now;
        bool stateAllows = snapshot.State is LicenseState.Active or LicenseState.RefreshGrace or LicenseState.OfflineGrace;
        bool allowed = (notExpired || graceAvailable)
                       && stateAllows
                       && snapshot.Entitlements.Contains(capability);
        reason = allowed ? string.Empty : snapshot.Reason;
        return allowed;
    }
}
