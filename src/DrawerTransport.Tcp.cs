using System.Net.Sockets;

namespace ZenvaLix.Desktop;

public sealed partial class DrawerTransport
{
    /// <summary>
    /// Sends the command to <c>host:port</c>. Until the connection is made nothing has left, so a
    /// bad address, a refused or timed-out connect, or a revoked opening throw
    /// <see cref="PulseNotSentException"/>; a failure once the bytes started out throws an
    /// ordinary exception, because they may have reached the printer.
    /// </summary>
    private static async Task SendTcpAsync(string address, byte[] command, CancellationToken token)
    {
        var colon = address.LastIndexOf(':');
        var host = colon > 0 ? address[..colon].Trim().Trim('[', ']') : "";
        if (host.Length == 0 || !int.TryParse(address[(colon + 1)..], out var port) || port is < 1 or > 65535)
            throw new PulseNotSentException($"La ruta directa «tcp:{address}» no es válida; use tcp:IP:puerto.");

        using var client = new TcpClient();
        try
        {
            await client.ConnectAsync(host, port).WaitAsync(TcpTimeout, token);
        }
        catch (Exception ex) when (ex is SocketException or TimeoutException or OperationCanceledException or ArgumentException)
        {
            throw new PulseNotSentException(ex is TimeoutException
                ? $"La impresora {host}:{port} no respondió en {TcpTimeout.TotalSeconds:0} s."
                : ex is OperationCanceledException
                    ? "La apertura automática se detuvo antes de enviarlo."
                    : $"No se pudo conectar con {host}:{port}: {ex.Message}");
        }

        var stream = client.GetStream();
        await stream.WriteAsync(command, 0, command.Length, token).WaitAsync(TcpTimeout);
        await stream.FlushAsync();
        client.Client.Shutdown(SocketShutdown.Send);
    }
}
