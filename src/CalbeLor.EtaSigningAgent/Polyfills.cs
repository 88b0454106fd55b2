#if NETFRAMEWORK
using System.Formats.Asn1;
using System.Reflection;
using System.Text.RegularExpressions;

namespace CalbeLor.EtaSigningAgent
{
    public static partial class EtaTaxpayer
    {
        private static partial Regex IssuerIdPattern() => GeneratedRegexAttribute.For(MethodBase.GetCurrentMethod()!);
    }
}

namespace System.Security.Cryptography.X509Certificates
{
    /// <summary>
    /// .NET Framework stand-in for one relative distinguished name (a SET of type/value pairs),
    /// with the members the agent reads.
    /// </summary>
    internal sealed class X500RelativeDistinguishedName(IReadOnlyList<(string Type, ReadOnlyMemory<byte> Value)> elements)
    {
        public bool HasMultipleElements => elements.Count > 1;

        public Oid GetSingleElementType() => new(Single().Type);

        /// <summary>The value as text when it is one of the directory string types, else null.</summary>
        public string? GetSingleElementValue()
        {
            try
            {
                var reader = new AsnReader(Single().Value, AsnEncodingRules.BER);
                var tag = reader.PeekTag();
                return tag.TagClass == TagClass.Universal ? reader.ReadCharacterString((UniversalTagNumber)tag.TagValue) : null;
            }
            catch (Exception ex) when (ex is AsnContentException or ArgumentException)
            {
                return null;
            }
        }

        private (string Type, ReadOnlyMemory<byte> Value) Single() =>
            elements.Count == 1 ? elements[0] : throw new InvalidOperationException("The relative distinguished name has several elements.");
    }

    /// <summary>.NET Framework stand-in for reading a distinguished name's RDNs from its encoding.</summary>
    internal static class X500DistinguishedNamePolyfill
    {
        extension(X500DistinguishedName name)
        {
            /// <summary>The RDNs of the encoded Name; reversed (the default) lists the last encoded first, as the name prints.</summary>
            public IEnumerable<X500RelativeDistinguishedName> EnumerateRelativeDistinguishedNames(bool reversed = true)
            {
                var sequence = new AsnReader(name.RawData, AsnEncodingRules.BER).ReadSequence();
                var result = new List<X500RelativeDistinguishedName>();
                while (sequence.HasData)
                {
                    var set = sequence.ReadSetOf(skipSortOrderValidation: true);
                    var elements = new List<(string, ReadOnlyMemory<byte>)>();
                    while (set.HasData)
                    {
                        var pair = set.ReadSequence();
                        elements.Add((pair.ReadObjectIdentifier(), pair.ReadEncodedValue()));
                    }

                    result.Add(new X500RelativeDistinguishedName(elements));
                }

                if (reversed)
                {
                    result.Reverse();
                }

                return result;
            }
        }
    }
}
#endif
