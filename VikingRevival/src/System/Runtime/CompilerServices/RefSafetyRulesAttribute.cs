/*
 * Defines a single-use, non-inherited module attribute that keeps the integer version passed to
 * its constructor.
 */
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(
        AttributeTargets.Module,
        AllowMultiple = false,
        Inherited = false)]
    sealed class RefSafetyRulesAttribute(int version) : Attribute
    {
        public int Version { get; } = version;
    }
}
