/*
 * Checks two shared contract rules without a running agent: redaction of secrets in free text, and
 * the length-prefixed framing used on the control pipe. The framing is tested both for a round
 * trip and for its size limit, which applies to writing and to reading.
 */
using System.IO;
using CalbeLor.EtaSigningAgent.Contracts;
using Xunit;

namespace CalbeLor.EtaSigningAgent.Contracts.Tests;

public class ContractRulesTests
{
    [Theory]
    [InlineData("pin=123456; tenant=acme", "pin=***; tenant=acme")]
    [InlineData("registrationkey=EGK1.abcdefghijklmnop", "registrationkey=***")]
    [InlineData("Authorization: Device MDAxMjM0NTY3ODlhYmNkZWY= sent", "Authorization: Device *** sent")]
    [InlineData("key EGK1.abcdefghijklmnop used", "key EGK1.*** used")]
    [InlineData("mail ops@acme.example today", "mail *** today")]
    [InlineData("nothing secret here", "nothing secret here")]
    public void Redacts_each_secret_and_keeps_the_words_around_it(string text, string expected)
    {
        // The callback receives the number of secrets redacted; each example holds at most one
        // secret, so the total is 1 when the text changes and 0 when it does not.
        var count = 0;
        Assert.Equal(expected, SecretRedactor.Redact(text, n => count += n));
        Assert.Equal(text == expected ? 0 : 1, count);
        // Redacting again changes nothing: a mask is never taken for a secret.
        Assert.Equal(expected, SecretRedactor.Redact(expected, null));
    }

    [Fact]
    public async Task A_frame_round_trips_and_one_over_the_limit_is_refused()
    {
        using var stream = new MemoryStream();
        // A request with correlation id "c1" and a five-line tail payload is written to memory and
        // read back.
        var request = new ControlRequest(AgentOperations.LogsTail, PipeFraming.ToElement(new LogTailRequest(5)), "c1");
        await PipeFraming.WriteAsync(stream, request, CancellationToken.None);
        // Rewinds the stream so the read starts at the frame just written.
        stream.Position = 0;
        var read = await PipeFraming.ReadAsync<ControlRequest>(stream, CancellationToken.None);
        Assert.Equal("c1", read!.CorrelationId);
        Assert.Equal(5, PipeFraming.FromElement<LogTailRequest>(read.Payload)!.Lines);
        // A clean end of stream before a frame is no frame at all.
        Assert.Null(await PipeFraming.ReadAsync<ControlRequest>(stream, CancellationToken.None));

        // A body of MaxMessageBytes characters becomes larger than the limit once serialized, so
        // writing it throws InvalidDataException.
        var huge = new ControlRequest(AgentOperations.SettingsUpdate, PipeFraming.ToElement(new string('x', ControlPipe.MaxMessageBytes)));
        await Assert.ThrowsAsync<InvalidDataException>(() => PipeFraming.WriteAsync(new MemoryStream(), huge, CancellationToken.None));
        // A peer announcing more than the limit is refused before its body is read.
        using var announced = new MemoryStream([0x01, 0x00, 0x01, 0x00]);
        await Assert.ThrowsAsync<InvalidDataException>(() => PipeFraming.ReadAsync<ControlRequest>(announced, CancellationToken.None));
    }
}
