using System;

namespace Melmedex.Utilities
{
    /// <summary>
    /// Marks a class as needing another type (for example the log service) loaded before it is used.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    public sealed class AutoLoadAttribute : Attribute
    {
        public AutoLoadAttribute(Type type)
        {
            Type = type;
        }

        public Type Type { get; }
    }
}
