// Stand-in for the phone: lets the emitted PhoneFile type (Essentials.cs) override FileBase's
// internal PlatformOpenReadAsync; the runtime reads this attribute by name.
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute(string assemblyName) : Attribute
    {
        public string AssemblyName { get; } = assemblyName;
    }
}
