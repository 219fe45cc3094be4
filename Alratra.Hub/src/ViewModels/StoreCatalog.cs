/*
 * Declares store enums: an entry's install state, the three store tabs, sort orders, and the badge
 * shown per entry.
 */
namespace Alratra.Hub.ViewModels;

public enum InstallState
{
    NotInstalled,
    Installed,
    UpdateAvailable,
    Installing
}

public enum StoreTab
{
    Discover,
    Browse,
    Installed
}

public enum StoreSort
{
    Name,
    Newest,
    Popular
}

public enum StoreBadge
{
    None,
    New,
    Installed,
    Update,
    Installing
}
