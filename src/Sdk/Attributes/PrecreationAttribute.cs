using System;

namespace Plugin.Sdk.Attributes
{
    /// <summary>
    /// Marks a class that the start creates once, right after the container is built, so that its
    /// constructor subscribes, registers or starts what it needs.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PrecreationAttribute : Attribute
    {
    }
}
