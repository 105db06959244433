using System.Security.AccessControl;
using System.Security.Principal;

namespace GarraLor.Backup.Core;

/// <summary>
/// A cross-process lock for one job. Windows Task Scheduler must not start a job that is still
/// running, but scheduled retries and manual starting can still race, so the guarantee
/// has to be here and not in the scheduler.
///
/// It is a named semaphore with a limit of one (Global\ so that it also protects across sessions).
/// A semaphore rather than a mutex: a mutex can only be released by the thread that acquired it.
/// It does not survive a crash for long, the OS releases the handle. Its ACL gives the semaphore to
/// all users, then manual run and scheduled run can be performed by different users without one
/// being locked out.
/// </summary>
internal static class JobMutex
{
    public static Semaphore Create(Guid jobId)
    {
        // Format N gives 32 hex digits without dashes, so each job id maps to exactly one name in
        // the global namespace.
        var name = $"Global\\GarraLorBackup-{jobId:N}";

        var security = new SemaphoreSecurity();

        foreach (var sid in new[] { WellKnownSidType.AuthenticatedUserSid, WellKnownSidType.LocalSystemSid })
            security.AddAccessRule(new SemaphoreAccessRule(
                new SecurityIdentifier(sid, null), SemaphoreRights.FullControl, AccessControlType.Allow));

        // Both the initial and the maximum count are one. If the semaphore already exists, the
        // existing one is opened and this ACL is not applied to it.
        return SemaphoreAcl.Create(1, 1, name, out _, security);
    }
}
