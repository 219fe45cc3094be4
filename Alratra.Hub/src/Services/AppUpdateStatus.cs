/*
 * Lists the five states an app update status can take.
 */
namespace Alratra.Hub.Services;

public enum AppUpdateStatus
{
    UpToDate,
    Available,
    NotInstalled,
    Unsupported,
    Failed
}
