// Stand-in for the ReactiveUI.Fody package, which no registry here serves. It marks an
// auto-property whose setter the weaver in stubs/ReactiveWeaver rewrites to raise change notification.
namespace ReactiveUI.Fody.Helpers;

[AttributeUsage(AttributeTargets.Property)]
public sealed class ReactiveAttribute : Attribute
{
}
