using System.Net;
using System.Net.Sockets;

namespace GarvaLor.Infrastructure.Http;

/// <summary>
/// IPv4-only connect callback for <see cref="SocketsHttpHandler"/>.
///
/// The endpoint host is resolved with
/// <see cref="Dns.GetHostAddressesAsync(string, AddressFamily, CancellationToken)"/> restricted to
/// <see cref="AddressFamily.InterNetwork"/> and each address is tried in turn, so a connection never
/// waits on an IPv6 entry such as <c>::1</c> for <c>localhost</c>.
/// </summary>
public static class Ipv4OnlyConnectCallback
{
    /// <summary>
    /// Callback assignable to <see cref="SocketsHttpHandler.ConnectCallback"/>.
    /// </summary>
    public static ValueTask<Stream> ConnectAsync(
        SocketsHttpConnectionContext context,
        CancellationToken cancellationToken)
    {
        return ConnectAsync(
            context.DnsEndPoint,
            ResolveAddressesAsync,
            ConnectSocketAsync,
            CreateNetworkStream,
            cancellationToken);
    }

    /// <summary>
    /// Resolution, connection and stream creation are passed in, so the address order and failure
    /// handling can run without a real network.
    /// </summary>
    internal static async ValueTask<Stream> ConnectAsync(
        DnsEndPoint endpoint,
        Func<string, CancellationToken, Task<IPAddress[]>> resolveAddresses,
        Func<IPAddress, int, CancellationToken, Task<Socket>> connectSocket,
        Func<Socket, Stream> createStream,
        CancellationToken cancellationToken)
    {
        var addresses = await resolveAddresses(endpoint.Host, cancellationToken).ConfigureAwait(false);
        if (addresses.Length == 0)
        {
            // An empty IPv4 result becomes HostNotFound, matching a failed lookup, and the loop
            // below never starts with zero addresses.
            throw new SocketException((int)SocketError.HostNotFound);
        }

        Exception? lastFailure = null;
        foreach (var address in addresses)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var socket = await connectSocket(address, endpoint.Port, cancellationToken).ConfigureAwait(false);
                return createStream(socket);
            }
            catch (OperationCanceledException)
            {
                // Cancellation stops the attempt at once instead of moving on to the next address.
                throw;
            }
            catch (Exception failure)
            {
                lastFailure = failure;
            }
        }

        // Never null here: the list was non-empty, and each pass returned, rethrew or set it. Only
        // the last address's error surfaces.
        throw lastFailure!;
    }

    private static Task<IPAddress[]> ResolveAddressesAsync(string host, CancellationToken cancellationToken)
    {
        return Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, cancellationToken);
    }

    private static async Task<Socket> ConnectSocketAsync(IPAddress address, int port, CancellationToken cancellationToken)
    {
        // NoDelay turns off Nagle batching, so small writes are sent immediately.
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
        {
            NoDelay = true,
        };

        try
        {
            await socket.ConnectAsync(new IPEndPoint(address, port), cancellationToken).ConfigureAwait(false);
            return socket;
        }
        catch
        {
            // A socket whose connect failed is disposed here, because the caller never receives
            // it.
            socket.Dispose();
            throw;
        }
    }

    private static Stream CreateNetworkStream(Socket socket)
    {
        // With ownsSocket set, disposing the returned stream also closes the socket.
        return new NetworkStream(socket, ownsSocket: true);
    }
}
