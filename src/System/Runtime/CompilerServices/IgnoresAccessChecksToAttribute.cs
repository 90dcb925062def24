/*
 * Declares the assembly attribute that lets this assembly reach another's non-public members.
 */
namespace System.Runtime.CompilerServices;

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
internal sealed class IgnoresAccessChecksToAttribute : Attribute
{
    internal IgnoresAccessChecksToAttribute(string assemblyName)
    {
    }
}
