/*
 * Implements the capability rules. Opening projects and exporting data are allowed whatever the
 * snapshot holds. Any other capability needs an allowing state, membership in Entitlements, and
 * either an unexpired term or an open grace window.
 */
using Renvatec.Domain;

namespace Renvatec.Application;

public sealed class LicensePolicy : ILicensePolicy
{
    public bool IsAllowed(Capability capability, LicenseSnapshot snapshot, DateTimeOffset now, out string reason)
    {
        if (capability is Capability.OpenProject or Capability.ExportData)
        {
            reason = string.Empty;
            return true;
        }

        // A missing ExpiresAt counts as not expired.
        bool notExpired = snapshot.Plan == LicensePlan.Perpetual || snapshot.ExpiresAt is null || snapshot.ExpiresAt > now;
        // A null GraceEndsAt makes the comparison false, so there is no grace.
        bool graceAvailable = snapshot.State is LicenseState.GracePeriod or LicenseState.ServiceUnavailable
            && snapshot.GraceEndsAt > now;
        bool stateAllows = snapshot.State is LicenseState.Active or LicenseState.GracePeriod or LicenseState.ServiceUnavailable;
        bool allowed = (notExpired || graceAvailable)
                       && stateAllows
                       && snapshot.Entitlements.Contains(capability);
        reason = allowed ? string.Empty : snapshot.Reason;
        return allowed;
    }
}
