using System.IO;
using System.Net.Http;

namespace Melrizo.Services;

/// <summary>Bounds the responses of artwork CDNs and cloud APIs we call.</summary>
internal static class HttpLimits
{
    /// <summary>Reads the response body but gives up as soon as it exceeds the cap.</summary>
    public static async Task<byte[]?> ReadCappedAsync(HttpContent content, long maxBytes, CancellationToken ct)
    {
        await using var input = await content.ReadAsStreamAsync(ct);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await input.ReadAsync(chunk, ct)) > 0)
        {
            // Checking before writing keeps the buffer at or under maxBytes. A body of exactly
            // maxBytes is returned, and a larger one gives null rather than truncated data.
            if (buffer.Length + read > maxBytes) return null;
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }
}
