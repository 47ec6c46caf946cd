// Stand-in for the iikoFront plug-in API: the Extensions namespace, imported by the plug-in but unused.
namespace Resto.Front.Api.Extensions
{
    /// <summary>Keeps the namespace present.</summary>
    internal static class NamespacePlaceholder
    {
    }
}
