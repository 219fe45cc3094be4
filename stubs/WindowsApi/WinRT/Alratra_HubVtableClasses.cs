// Stands in for the type details class CsWinRT would generate for the app, which a WinRTExposedType
// attribute in Views/StorePage.2.cs names.
namespace WinRT.Alratra_HubVtableClasses;

public sealed class Alratra_Hub_Views_SettingsPageWinRTTypeDetails
{
}
