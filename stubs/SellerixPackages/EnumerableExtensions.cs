// Stand-in for the maker's Sellerix.EnumerableExtensions package: only the member this library uses.
namespace Sellerix.EnumerableExtensions;

public static class EnumerableExtensions
{
    /// <summary>
    /// An empty sequence for null, else the sequence itself.
    /// </summary>
    public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T>? source) => source ?? Enumerable.Empty<T>();
}
