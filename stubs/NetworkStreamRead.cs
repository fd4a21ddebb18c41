// Stand-in for a socket read that honours cancellation once it has started, as .NET's own does
// and Mono's doesn't. In namespace RangeRatSquare so the link finds it before Polyfill's.

using System.Net.Sockets;

namespace RangeRatSquare;

internal static class NetworkStreamRead
{
    /// <summary>Cancelling closes the stream, which ends the read; that then throws OperationCanceledException.</summary>
    public static async Task<int> ReadAsync(this NetworkStream stream, byte[] buffer, CancellationToken token)
    {
        using (token.Register(stream.Close))
        {
            try
            {
                return await stream.ReadAsync(buffer, 0, buffer.Length, token);
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                throw new OperationCanceledException(token);
            }
        }
    }
}
