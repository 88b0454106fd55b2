#if NETFRAMEWORK
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;

namespace System.Text.RegularExpressions
{
    /// <summary>
    /// .NET Framework stand-in for the source-generated regex attribute: a partial method's body
    /// builds its Regex from the pattern of its own attribute, so each pattern is written once.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class GeneratedRegexAttribute(string pattern, RegexOptions options = RegexOptions.None) : Attribute
    {
        private static readonly ConcurrentDictionary<MethodBase, Regex> Built = new();

        public string Pattern { get; } = pattern;
        public RegexOptions Options { get; } = options;

        /// <summary>The Regex declared by the attribute on <paramref name="method"/>, built once.</summary>
        public static Regex For(MethodBase method) => Built.GetOrAdd(method, m =>
        {
            var attribute = m.GetCustomAttribute<GeneratedRegexAttribute>()!;
            return new Regex(attribute.Pattern, attribute.Options | RegexOptions.Compiled);
        });
    }
}

namespace System.Collections.Generic
{
    /// <summary>
    /// .NET Framework stand-in for the read-only set interface, which HashSet does not implement
    /// there; a HashSet converts to it implicitly.
    /// </summary>
    public sealed class IReadOnlySet<T>(HashSet<T> set) : IReadOnlyCollection<T>
    {
        public int Count => set.Count;

        public bool Contains(T item) => set.Contains(item);

        public IEnumerator<T> GetEnumerator() => set.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => set.GetEnumerator();

        public static implicit operator IReadOnlySet<T>(HashSet<T> set) => new(set);
    }
}

namespace CalbeLor.EtaSigningAgent.Contracts.Diagnostics
{
    using System.Text.RegularExpressions;

    public static partial class RedactionRegexes
    {
        public static partial Regex PasswordAssignmentRegex() => GeneratedRegexAttribute.For(MethodBase.GetCurrentMethod()!);

        public static partial Regex BearerTokenRegex() => GeneratedRegexAttribute.For(MethodBase.GetCurrentMethod()!);

        public static partial Regex Egk1TokenRegex() => GeneratedRegexAttribute.For(MethodBase.GetCurrentMethod()!);

        public static partial Regex EmailAddressRegex() => GeneratedRegexAttribute.For(MethodBase.GetCurrentMethod()!);
    }
}
#endif
