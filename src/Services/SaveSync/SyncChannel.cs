using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Melrizo.Services.SaveSync;

/// <summary>A message channel between two PCs over TCP. Messages (JSON) and file bytes travel as
/// length-prefixed frames, encrypted once <see cref="Secure"/> has been called.</summary>
public sealed class SyncChannel : IDisposable
{
    /// <summary>The most a single message or frame of file bytes can be – sync files are small, this
    /// only limits what a broken or misbehaving peer can cost.</summary>
    public const int MaxFrame = (1 << 20) + 64;

    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private AesGcm? _send, _receive;
    /// <summary>
    /// Each direction keeps its own frame counter starting at zero. The counter is the nonce for
    /// the next frame under that direction's key.
    /// </summary>
    private ulong _sendCount, _receiveCount;
    private const byte JsonType = 1, DataType = 2;

    public SyncChannel(TcpClient client)
    {
        _client = client;
        // Without this, small frames could be held back while TCP waits to combine them.
        _client.NoDelay = true;
        _stream = client.GetStream();
    }

    /// <summary>Where the other side is, as seen from this end.</summary>
    public IPAddress? RemoteAddress => (_client.Client.RemoteEndPoint as IPEndPoint)?.Address;

    /// <summary>Turns on encryption with one key per direction; each direction counts its frames for
    /// the nonces, so no nonce is ever used twice with the same key.</summary>
    public void Secure(byte[] sendKey, byte[] receiveKey)
    {
        // Both ends must call Secure at the same frame boundary, with the two keys crossed.
        // Otherwise the first encrypted frame fails its check.
        _send = new AesGcm(sendKey, 16);
        _receive = new AesGcm(receiveKey, 16);
    }

    public Task SendAsync(JsonObject message, CancellationToken ct) => SendFrameAsync(JsonType, Encoding.UTF8.GetBytes(message.ToJsonString()), ct);
    public Task SendDataAsync(ReadOnlyMemory<byte> data, CancellationToken ct) => SendFrameAsync(DataType, data, ct);

    public async Task<JsonObject> ReceiveAsync(CancellationToken ct)
    {
        var (type, payload) = await ReceiveFrameAsync(ct).ConfigureAwait(false);
        // A data frame where a message is expected throws, so both ends must agree on the order of
        // messages and file bytes.
        return type == JsonType ? JsonNode.Parse(payload) as JsonObject ?? throw new InvalidDataException("Expected a JSON object.") : throw new InvalidDataException("Expected a message.");
    }

    public async Task<byte[]> ReceiveDataAsync(CancellationToken ct)
    {
        var (type, payload) = await ReceiveFrameAsync(ct).ConfigureAwait(false);
        if (type != DataType) throw new InvalidDataException("Expected file data.");
        return payload;
    }

    private async Task SendFrameAsync(byte type, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        // The body is one type byte followed by the payload. When encrypted, the tag covers both.
        var plain = new byte[payload.Length + 1];
        plain[0] = type;
        payload.CopyTo(plain.AsMemory(1));
        byte[] body;
        if (_send is null) body = plain;
        else
        {
            body = new byte[plain.Length + 16];                          // cipher, then a 16-byte check tag
            // Every frame advances the counter. Sends must not overlap, or frames interleave and
            // counters race.
            _send.Encrypt(Nonce(_sendCount++), plain, body.AsSpan(0, plain.Length), body.AsSpan(plain.Length, 16));
        }
        // The limit applies to the finished body including the tag, which is the same thing the
        // receiver checks.
        if (body.Length > MaxFrame) throw new InvalidDataException("Message too large.");
        var header = new byte[4];
        // The header is the body length in big-endian, not counting the header itself.
        BinaryPrimitives.WriteInt32BigEndian(header, body.Length);
        await _stream.WriteAsync(header, ct).ConfigureAwait(false);
        await _stream.WriteAsync(body, ct).ConfigureAwait(false);
    }

    private async Task<(byte type, byte[] payload)> ReceiveFrameAsync(CancellationToken ct)
    {
        var header = new byte[4];
        await _stream.ReadExactlyAsync(header, ct).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        // Zero is rejected, so there is always a type byte to read.
        if (length is < 1 or > MaxFrame) throw new InvalidDataException("Bad message length.");
        var body = new byte[length];
        await _stream.ReadExactlyAsync(body, ct).ConfigureAwait(false);
        byte[] plain;
        if (_receive is null) plain = body;
        else
        {
            // 17 is the 16-byte tag plus the type byte.
            if (length < 17) throw new InvalidDataException("Bad message.");
            plain = new byte[length - 16];
            // A changed, dropped or reordered frame fails the tag check and throws. The counter
            // has already moved on by then.
            _receive.Decrypt(Nonce(_receiveCount++), body.AsSpan(0, plain.Length), body.AsSpan(plain.Length, 16), plain);
        }
        return (plain[0], plain[1..]);
    }

    private static byte[] Nonce(ulong counter)
    {
        var nonce = new byte[12];
        // Bytes 0–3 stay zero and bytes 4–11 hold the counter. Counter 5 gives eleven zero bytes
        // followed by 05.
        BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), counter);
        return nonce;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _send?.Dispose();
        _receive?.Dispose();
        _stream.Dispose();
        _client.Dispose();
    }
}
