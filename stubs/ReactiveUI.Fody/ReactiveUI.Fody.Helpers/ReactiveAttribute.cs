// Stand-in for ReactiveAttribute of the ReactiveUI.Fody.Helpers package (not usable here).
using System;

namespace ReactiveUI.Fody.Helpers
{
    /// <summary>
    /// Marks an auto-property whose setter the in-solution ReactiveUI.Fody weaver turns into
    /// a ReactiveUI change notification (on ReactiveObject classes only).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ReactiveAttribute : Attribute
    {
    }
}
