// Lets the stand-in game register its level when the assembly loads (netstandard2.0 lacks this attribute).
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}
