/*
 * Describes a product licence: its plan, the state validation left it in, and the capabilities it
 * unlocks. LicenseSnapshot bundles the entitlement set with expiry, grace and validation
 * timestamps, and derives whether a heartbeat refresh is due.
 */
using System;
using System.Collections.Generic;

namespace Renvatec.Domain;

public enum Capability { OpenProject, ExportData, Connect, Poll, Scan, Write }
public enum LicensePlan { None, Monthly, Annual, Perpetual }
public enum LicenseState { Unactivated, Active, GracePeriod, Expired, Revoked, DeviceMismatch, ServiceUnavailable, VerificationFailed, PriorVersionGrace, ClockInvalid }

public sealed record LicenseSnapshot(LicensePlan Plan, LicenseState State, string Product, int MajorVersion,
    IReadOnlySet<Capability> Entitlements, DateTimeOffset? ExpiresAt, DateTimeOffset? GraceEndsAt, string Reason,
    string LicenseId = "", string DeviceBindingHash = "", DateTimeOffset? IssuedAt = null, DateTimeOffset? NotBefore = null, DateTimeOffset? LastValidatedAt = null, int SchemaVersion = 1)
{
    /// <summary>
    /// Has no plan, no expiry or grace, and only OpenProject and ExportData, so Connect, Poll, Scan
    /// and Write stay out of the entitlement set.
    /// </summary>
    public static LicenseSnapshot Unactivated(string product, int version) => new(LicensePlan.None, LicenseState.Unactivated, product, version, new HashSet<Capability> { Capability.OpenProject, Capability.ExportData }, null, null, "产品尚未激活。");

    /// <summary>
    /// A licence never confirmed by the service, or last confirmed a day or more ago, is due for
    /// a heartbeat refresh.
    /// </summary>
    public bool ShouldHeartbeat(DateTimeOffset now) => LastValidatedAt is null || now - LastValidatedAt.Value >= TimeSpan.FromDays(1);
}
