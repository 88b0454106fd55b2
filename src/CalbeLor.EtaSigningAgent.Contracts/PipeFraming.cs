using System.Buffers.Binary;
using System.IO;
using System.Text.Json;

namespace CalbeLor.EtaSigningAgent.Contracts;

/// <summary>
/// The control pipe's wire format, shared by both ends: each message is a 4-byte little-endian
/// length followed by that many bytes of UTF-8 JSON (web defaults), at most
/// <see cref="ControlPipe.MaxMessageBytes"/>.
/// </summary>
public static class PipeFraming
{
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static JsonElement ToElement<T>(T value) => JsonSerializer.SerializeToElement(value, JsonOptions);

    /// <summary>Reads a payload back into its type; a missing payload gives the type's default.</summary>
    public static T? FromElement<T>(JsonElement? element) =>
        element is { ValueKind: not JsonValueKind.Undefined and not JsonValueKind.Null } value
            ? value.Deserialize<T>(JsonOptions)
            : default;

    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken ct)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message, JsonOptions);
        // The limit is checked before anything is sent, so the peer never sees half a frame.
        if (body.Length > ControlPipe.MaxMessageBytes)
        {
            throw new InvalidDataException($"The message is {body.Length} bytes; the control pipe carries at most {ControlPipe.MaxMessageBytes}.");
        }

        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        Buffer.BlockCopy(body, 0, frame, 4, body.Length);
        await stream.WriteAsync(frame, 0, frame.Length, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads one frame, which must arrive whole within <paramref name="timeout"/> (by default
    /// <see cref="ControlPipe.FrameTimeout"/>). Null when the peer closed the stream before a frame began.
    /// </summary>
    public static async Task<T?> ReadAsync<T>(Stream stream, CancellationToken ct, TimeSpan? timeout = null)
    {
        var deadline = DateTime.UtcNow + (timeout ?? ControlPipe.FrameTimeout);
        var header = new byte[4];
        if (!await FillAsync(stream, header, deadline, ct).ConfigureAwait(false))
        {
            return default;
        }

        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length is < 0 or > ControlPipe.MaxMessageBytes)
        {
            throw new InvalidDataException($"A frame of {length} bytes is outside the control pipe's limit of {ControlPipe.MaxMessageBytes}.");
        }

        var body = new byte[length];
        if (!await FillAsync(stream, body, deadline, ct).ConfigureAwait(false))
        {
            throw new EndOfStreamException("The control pipe closed in the middle of a frame.");
        }

        return JsonSerializer.Deserialize<T>(body, JsonOptions);
    }

    /// <summary>False when the stream ends before the first byte; a later end throws.</summary>
    private static async Task<bool> FillAsync(Stream stream, byte[] buffer, DateTime deadline, CancellationToken ct)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var remaining = deadline - DateTime.UtcNow;
            // The timeout is enforced around the read rather than through its token, because not
            // every pipe implementation honours cancellation of a pending read.
            var pending = stream.ReadAsync(buffer, read, buffer.Length - read, ct);
            using var timer = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var expired = remaining <= TimeSpan.Zero
                || await Task.WhenAny(pending, Task.Delay(remaining, timer.Token)).ConfigureAwait(false) != pending;
            // The delay is stopped as soon as the read wins, so no timer outlives a frame.
            timer.Cancel();
            if (expired)
            {
                ct.ThrowIfCancellationRequested();
                throw new TimeoutException("The control pipe peer did not send a whole frame in time.");
            }

            var n = await pending.ConfigureAwait(false);
            if (n == 0)
            {
                return read == 0 ? false : throw new EndOfStreamException("The control pipe closed in the middle of a frame.");
            }

            read += n;
        }

        return true;
    }
}
