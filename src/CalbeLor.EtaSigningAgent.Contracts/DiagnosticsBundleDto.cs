/*
 * Immutable records holding a collection timestamp, a list of named text sections, and a redaction
 * count.
 */
namespace CalbeLor.EtaSigningAgent.Contracts;

public sealed record DiagnosticsBundleDto(
    DateTimeOffset CollectedAt,
    IReadOnlyList<DiagnosticsSectionDto> Sections,
    int RedactionCount
);

public sealed record DiagnosticsSectionDto(
    string FileName,
    string Content
);
