/*
 * Queries a Minecraft server with the server-list ping and turns its JSON answer into a
 * ServerStatus. PingAsync sends a handshake and a status request, reads one packet holding a
 * VarInt packet id and a VarInt-length JSON string, then times a second round trip for the
 * latency. Every packet is framed with a VarInt length by SendPacketAsync and ReadPacketAsync,
 * which are built on WriteVarInt and ReadVarIntAsync. One timeout covers the whole exchange, and
 * any exception in it, the timeout included, ends as ServerStatus.Offline.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Launcher.Core.Minecraft;

/// <summary>A Minecraft server's answer to the server-list ping.</summary>
public sealed record ServerStatus(
    bool Online, string Motd, int OnlinePlayers, int MaxPlayers, string? VersionName, long LatencyMs,
    string? FaviconDataUri, IReadOnlyList<string> SamplePlayers)
{
    /// <summary>
    /// A single shared instance returned for every failure, so callers may compare against it.
    /// </summary>
    public static ServerStatus Offline { get; } = new(false, "", 0, 0, null, 0, null, []);
}

public interface IServerStatusService
{
    /// <summary>Never throws: a server that does not answer gives <see cref="ServerStatus.Offline"/>.</summary>
    Task<ServerStatus> PingAsync(string host, int port);
}

/// <summary>The server-list ping over TCP: handshake, status request and its JSON answer, then a ping
/// whose round trip is the latency.</summary>
public sealed class ServerStatusService : IServerStatusService
{
    private readonly TimeSpan _timeout;

    public ServerStatusService(TimeSpan? timeout = null)
    {
        // The timeout covers connecting, sending and both reads together, not each step.
        _timeout = timeout ?? TimeSpan.FromSeconds(5);
    }

    public async Task<ServerStatus> PingAsync(string host, int port)
    {
        using var cts = new CancellationTokenSource(_timeout);
        var ct = cts.Token;
        try
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(host, port, ct).ConfigureAwait(false);
            var stream = tcp.GetStream();

            // Handshake: protocol -1 (any), address, port, next state 1 (status); then the status request.
            var handshake = new List<byte> { 0x00 };
            // WriteVarInt encodes the uint bits, so -1 becomes the five bytes FF FF FF FF 0F.
            WriteVarInt(handshake, -1);
            var address = Encoding.UTF8.GetBytes(host);
            WriteVarInt(handshake, address.Length);
            handshake.AddRange(address);
            // The port is written big-endian in two bytes: 25565 gives 0x63 then 0xDD.
            handshake.AddRange([(byte)(port >> 8), (byte)port]);
            WriteVarInt(handshake, 1);
            await SendPacketAsync(stream, handshake, ct).ConfigureAwait(false);
            // The status request is an empty packet with id 0 and no payload.
            await SendPacketAsync(stream, [0x00], ct).ConfigureAwait(false);

            var packet = await ReadPacketAsync(stream, ct).ConfigureAwait(false);
            using var answer = new MemoryStream(packet);
            // Skips the packet id, then reads the string's byte length. The JSON is parsed
            // straight from the buffer starting just after that length; a length past the buffer's
            // end throws and ends as Offline.
            await ReadVarIntAsync(answer, ct).ConfigureAwait(false);
            var length = await ReadVarIntAsync(answer, ct).ConfigureAwait(false);
            using var json = JsonDocument.Parse(packet.AsMemory((int)answer.Position, length));
            var root = json.RootElement;

            // A latency of 0 means it was not measured. The Max(1, …) below keeps a round trip
            // under 1 ms from looking the same.
            long latency = 0;
            try
            {
                var clock = Stopwatch.StartNew();
                await SendPacketAsync(stream, [0x01, 0, 0, 0, 0, 0, 0, 0, 1], ct).ConfigureAwait(false);
                await ReadPacketAsync(stream, ct).ConfigureAwait(false);
                latency = Math.Max(1, clock.ElapsedMilliseconds);
            }
            catch
            {
                // Some servers close after the status; the card then shows no latency.
            }

            var players = Prop(root, "players");
            var sample = Prop(players, "sample");
            return new ServerStatus(
                true,
                Regex.Replace(Text(Prop(root, "description")), "§.", ""),
                Int(players, "online"),
                Int(players, "max"),
                Str(Prop(Prop(root, "version"), "name")),
                latency,
                Str(Prop(root, "favicon")),
                sample.ValueKind == JsonValueKind.Array
                    ? sample.EnumerateArray().Select(p => Str(Prop(p, "name"))).OfType<string>().ToList()
                    : []);
        }
        catch
        {
            return ServerStatus.Offline;
        }
    }

    /// <summary>
    /// Missing or non-object input gives a default JsonElement, whose ValueKind is Undefined, so
    /// chained lookups such as Prop(Prop(root, "version"), "name") never throw.
    /// </summary>
    private static JsonElement Prop(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : default;

    /// <summary>
    /// Gives null for anything but a JSON string, including the default element that Prop returns.
    /// </summary>
    private static string? Str(JsonElement element) =>
        element.ValueKind == JsonValueKind.String ? element.GetString() : null;

    private static int Int(JsonElement element, string name) => Prop(element, name).TryGetInt32(out var n) ? n : 0;

    /// <summary>The plain text of a chat component: a string, or an object with text and extra parts.</summary>
    private static string Text(JsonElement component) => component.ValueKind switch
    {
        JsonValueKind.String => Str(component)!,
        JsonValueKind.Array => string.Concat(component.EnumerateArray().Select(Text)),
        JsonValueKind.Object => Text(Prop(component, "text")) + Text(Prop(component, "extra")),
        _ => "",
    };

    /// <summary>
    /// Seven bits per byte, lowest group first, with the high bit set while more bytes follow: 300
    /// gives AC 02, and 0 gives a single 00.
    /// </summary>
    private static void WriteVarInt(List<byte> bytes, int value)
    {
        var rest = (uint)value;
        do
        {
            var low = (byte)(rest & 0x7F);
            rest >>= 7;
            bytes.Add(rest == 0 ? low : (byte)(low | 0x80));
        }
        while (rest != 0);
    }

    /// <summary>
    /// Accepts at most five bytes, using shifts 0 to 28. A sixth continuation byte throws, and a
    /// stream that ends early throws from ReadExactlyAsync.
    /// </summary>
    private static async Task<int> ReadVarIntAsync(Stream stream, CancellationToken ct)
    {
        var one = new byte[1];
        var value = 0;
        for (var shift = 0; shift < 35; shift += 7)
        {
            await stream.ReadExactlyAsync(one, ct).ConfigureAwait(false);
            value |= (one[0] & 0x7F) << shift;
            if ((one[0] & 0x80) == 0)
            {
                return value;
            }
        }

        throw new InvalidDataException("A VarInt longer than five bytes.");
    }

    private static async Task SendPacketAsync(Stream stream, List<byte> packet, CancellationToken ct)
    {
        var framed = new List<byte>();
        // The frame is the VarInt payload length followed by the payload, which already starts
        // with the packet id.
        WriteVarInt(framed, packet.Count);
        framed.AddRange(packet);
        await stream.WriteAsync(framed.ToArray(), ct).ConfigureAwait(false);
    }

    private static async Task<byte[]> ReadPacketAsync(Stream stream, CancellationToken ct)
    {
        // The buffer size comes from the peer's length prefix, and ReadExactlyAsync waits until
        // that many bytes arrive or the token cancels.
        var packet = new byte[await ReadVarIntAsync(stream, ct).ConfigureAwait(false)];
        await stream.ReadExactlyAsync(packet, ct).ConfigureAwait(false);
        return packet;
    }
}
