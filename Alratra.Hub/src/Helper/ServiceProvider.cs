namespace Alratra.Hub.Helper;

/// <summary>
/// The app's services, for the pieces that are created without dependency injection.
/// </summary>
public static class ServiceProvider
{
    public static T GetService<T>() where T : notnull =>
        (IPlatformApplication.Current?.Services
            ?? throw new InvalidOperationException("The app's services are not available yet."))
        .GetRequiredService<T>();
}
