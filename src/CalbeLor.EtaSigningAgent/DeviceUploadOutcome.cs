using System;
using System.Buffers.Binary;
using System.Formats.Asn1;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;

namespace CalbeLor.EtaSigningAgent;
public sealed class SigningCertificateNotFoundException(string message) : InvalidOperationException(message);
/// <summary>
/// Status is matched against fixed text ignoring case, so "success" also counts as accepted; any
/// status matching none of the three names leaves all three flags false.
/// </summary>
public sealed record DeviceUploadOutcome(string Status, string Uuid, string Message, string Raw)
{
    /// <summary>
    /// The three flags compare one Status against different names, so at most one is true.
    /// </summary>
    public bool IsAccepted =>
        string.Equals(Status, "Success", StringComparison.OrdinalIgnoreCase);

    public bool IsAwaitingSubmission =>
        string.Equals(Status, "SignedAwaitingSubmission", StringComparison.OrdinalIgnoreCase);

    public bool IsAwaitingBatch =>
        string.Equals(Status, "SignedAwaitingBatch", StringComparison.OrdinalIgnoreCase);
}
