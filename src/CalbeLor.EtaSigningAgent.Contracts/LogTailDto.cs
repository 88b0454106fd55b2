/*
 * A line-count request defaulting to 200, and a reply with a file name, lines and a truncation
 * flag.
 */
namespace CalbeLor.EtaSigningAgent.Contracts;

public sealed record LogTailRequest(
    int Lines = 200
);

public sealed record LogTailDto(
    string FileName,
    IReadOnlyList<string> Lines,
    bool Truncated
);
