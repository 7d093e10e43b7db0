/*
 * Declares the maintenance gate, which registers status sources and hands out leases for exclusive
 * maintenance work.
 */
using System;

namespace EvlaVo.Services.Maintenance;

public interface IMaintenanceGate
{
    IDisposable Register(IMaintenanceStatusSource source);
    MaintenanceStatus Check();
    /// <summary>
    /// Each TryBegin method reports through its bool and hands back an IDisposable lease; the lease
    /// exposes only Dispose, and its disposal is left to the caller.
    /// </summary>
    bool TryBeginUpdateApply(out IDisposable lease);
    bool TryBeginErasure(out IDisposable lease);
    bool TryBeginCleanupPass(out IDisposable lease);
    bool TryBeginLicenseRevalidation(out IDisposable lease);
    bool TryBeginDataExport(out IDisposable lease);
    bool IsApplyingUpdate { get; }
    bool IsErasing { get; }
}

public interface IMaintenanceStatusSource
{
    string Name { get; }
    bool IsBlocking(out string detail);
}
