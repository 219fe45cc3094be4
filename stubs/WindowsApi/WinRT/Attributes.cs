// Stands in for the CsWinRT attributes the generated StorePage code (Views/StorePage.2.cs) carries.
namespace WinRT;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Struct | AttributeTargets.Delegate, Inherited = false)]
public sealed class WinRTRuntimeClassNameAttribute(string runtimeClassName) : Attribute
{
    public string RuntimeClassName { get; } = runtimeClassName;
}

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
public sealed class WinRTExposedTypeAttribute(Type winrtExposedTypeDetails) : Attribute
{
    public Type WinrtExposedTypeDetails { get; } = winrtExposedTypeDetails;
}
