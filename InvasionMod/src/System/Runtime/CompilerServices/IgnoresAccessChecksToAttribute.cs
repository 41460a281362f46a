/*
 * Declares the assembly attribute, by its expected namespace and name, that names another assembly
 * whose non-public members this one may reach.
 */
namespace System.Runtime.CompilerServices;

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
internal sealed class IgnoresAccessChecksToAttribute : Attribute
{
    /// <summary>
    /// The argument is not stored; only the attribute's presence in metadata matters.
    /// </summary>
    internal IgnoresAccessChecksToAttribute(string assemblyName)
    {
    }
}
