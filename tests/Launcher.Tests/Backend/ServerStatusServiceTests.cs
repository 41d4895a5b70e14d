/*
 * Plays a minimal Minecraft status server on a loopback TcpListener to test
 * ServerStatusService.PingAsync. The fake reads the handshake and the status request, returns a
 * JSON status, echoes the ping packet, and hands the handshake back for a byte check. The helpers
 * frame packets with a VarInt length prefix as the protocol does.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Launcher.Core.Minecraft;

namespace Launcher.Tests.Backend;

public class ServerStatusServiceTests
{
    [Fact]
    public async Task Ping_reads_the_status_of_a_server_and_reports_a_silent_one_offline()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the OS pick a free port, which is read back here.
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var server = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var handshake = await ReadPacketAsync(stream);
            Assert.Equal([0x00], await ReadPacketAsync(stream));
            var json = Encoding.UTF8.GetBytes("""
                {"version":{"name":"1.21.4"},"players":{"max":100,"online":3,"sample":[{"name":"Alex","id":"x"}]},
                 "description":{"text":"§aHello ","extra":[{"text":"world"}]},"favicon":"data:image/png;base64,AAAA"}
                """);
            await WritePacketAsync(stream, [0x00, .. VarInt(json.Length), .. json]);
            // Echoing the ping packet back lets the client measure latency.
            await WritePacketAsync(stream, await ReadPacketAsync(stream));
            return handshake;
        });

        var status = await new ServerStatusService().PingAsync("127.0.0.1", port);
        var handshake = await server;
        listener.Stop();

        // Expected handshake: packet id 0, protocol version -1 as a five-byte VarInt, host length
        // 9 and its bytes, the port big-endian, then next state 1.
        Assert.Equal([.. "\0"u8, .. VarInt(-1), 9, .. "127.0.0.1"u8, (byte)(port >> 8), (byte)port, 1], handshake);
        Assert.Equal((true, "Hello world", 3, 100, "1.21.4"), (status.Online, status.Motd, status.OnlinePlayers, status.MaxPlayers, status.VersionName));
        Assert.Equal("data:image/png;base64,AAAA", status.FaviconDataUri);
        Assert.Equal(["Alex"], status.SamplePlayers);
        Assert.True(status.LatencyMs > 0);

        // The listener is stopped, so nothing answers on the port and the result is offline rather
        // than an exception.
        Assert.False((await new ServerStatusService().PingAsync("127.0.0.1", port)).Online);
    }

    private static byte[] VarInt(int value)
    {
        var bytes = new List<byte>();
        // Working on uint makes -1 finish after five bytes (FF FF FF FF 0F) instead of shifting in
        // sign bits forever. For example, 300 encodes as AC 02.
        var rest = (uint)value;
        do
        {
            bytes.Add((byte)(rest > 0x7F ? (rest & 0x7F) | 0x80 : rest));
            rest >>= 7;
        }
        while (rest != 0);
        return [.. bytes];
    }

    private static async Task<byte[]> ReadPacketAsync(Stream stream)
    {
        // Reads the VarInt length one byte at a time, 7 bits per byte, stopping at the first byte
        // without the top bit set.
        int length = 0, shift = 0, b;
        do
        {
            b = stream.ReadByte();
            if (b < 0)
            {
                throw new EndOfStreamException();
            }

            length |= (b & 0x7F) << shift;
            shift += 7;
        }
        while ((b & 0x80) != 0);
        var packet = new byte[length];
        await stream.ReadExactlyAsync(packet);
        return packet;
    }

    private static Task WritePacketAsync(Stream stream, byte[] packet) =>
        stream.WriteAsync(VarInt(packet.Length).Concat(packet).ToArray()).AsTask();
}
