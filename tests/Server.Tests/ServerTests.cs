/*
 * These tests run Module1.Main for two players on a free loopback port and play the clients with
 * TcpClient. Every frame is an int32 length followed by that many bytes. Start waits for both
 * players to join, and StartWelcomed also reads each welcome. LeaveAll closes the clients and
 * expects Main to return 0.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

public class ServerTests
{
    /// <summary>
    /// Port 0 lets the OS pick a free port, which is then released so Main can bind it.
    /// </summary>
    static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static Task<int> Start(out BinaryReader first, out BinaryReader second)
    {
        int port = FreePort();
        // Main blocks in accept and recv, so it runs on a pool thread while the test plays the
        // clients.
        Task<int> server = Task.Run(() => Module1.Main(new[] { "2", port.ToString() }));
        first = Join(port);
        second = Join(port);
        return server;
    }

    static Task<int> StartWelcomed(out BinaryReader first, out BinaryReader second)
    {
        Task<int> server = Start(out first, out second);
        Receive(first);
        Receive(second);
        return server;
    }

    static async Task LeaveAll(Task<int> server, params BinaryReader[] players)
    {
        foreach (BinaryReader player in players)
            player.Close();
        Assert.Equal(0, await server);
    }

    static BinaryReader Join(int port)
    {
        // Main may not be listening yet, so a failed connect is retried every 100 ms. Once tries
        // reaches 50 the filter fails and the SocketException escapes, after 51 attempts. The
        // 10-second receive timeout makes a missing frame fail the test rather than hang it.
        for (int tries = 0; ; tries++)
            try
            {
                TcpClient client = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 10000 };
                return new BinaryReader(client.GetStream());
            }
            catch (SocketException) when (tries < 50)
            {
                System.Threading.Thread.Sleep(100);
            }
    }

    static byte[] Receive(BinaryReader player)
    {
        // The length is a little-endian int32, as BinaryReader reads it.
        return player.ReadBytes(player.ReadInt32());
    }

    static void Send(BinaryReader player, params byte[] bytes)
    {
        new BinaryWriter(player.BaseStream).Write(bytes.Length);
        player.BaseStream.Write(bytes, 0, bytes.Length);
    }

    [Fact]
    public async Task PlayersJoinAndAreWelcomedWithTheirNumbers()
    {
        Task<int> server = Start(out BinaryReader first, out BinaryReader second);
        byte[] welcome = Receive(first);
        // The first two bytes hold type 20, and byte 2 holds the player number, which is 0 for the
        // first player to join.
        Assert.Equal(20, BitConverter.ToInt16(welcome, 0));
        Assert.Equal(0, welcome[2]);
        Assert.Equal(1, Receive(second)[2]);
        await LeaveAll(server, first, second);
    }

    [Fact]
    public async Task PocketsAreRelayedToEveryone()
    {
        Task<int> server = StartWelcomed(out BinaryReader first, out BinaryReader second);
        Send(first, 1, 2, 3);
        Send(second, 4);
        // Both players, the sender included, get both pockets in sender order, player 0's first.
        foreach (BinaryReader player in new[] { first, second })
        {
            Assert.Equal(new byte[] { 1, 2, 3 }, Receive(player));
            Assert.Equal(new byte[] { 4 }, Receive(player));
        }
        await LeaveAll(server, first, second);
    }

    [Fact]
    public async Task AnEmptyPocketReachesNobody()
    {
        Task<int> server = StartWelcomed(out BinaryReader first, out BinaryReader second);
        // The zero-length pocket is not relayed, so 7 is the first frame either player sees.
        Send(first);
        Send(second, 7);
        Assert.Equal(new byte[] { 7 }, Receive(first));
        Assert.Equal(new byte[] { 7 }, Receive(second));
        await LeaveAll(server, first, second);
    }

    [Fact]
    public async Task APlayerWhoLeavesIsDroppedAndTheLastEndsTheServer()
    {
        Task<int> server = StartWelcomed(out BinaryReader first, out BinaryReader second);
        // Closing makes the server's recv return 0, so player 0 is dropped while player 1 is still
        // served.
        first.Close();
        Send(second, 9);
        Assert.Equal(new byte[] { 9 }, Receive(second));
        Assert.Equal(0, Module1.PlayerOnline(0));
        await LeaveAll(server, second);
    }

    [Fact]
    public async Task APlayerWhoSendsANegativeLengthIsDropped()
    {
        Task<int> server = StartWelcomed(out BinaryReader first, out BinaryReader second);
        // Sends a length of -1 with no body; the test expects the server to drop player 0.
        new BinaryWriter(first.BaseStream).Write(-1);
        Send(second, 5);
        Assert.Equal(new byte[] { 5 }, Receive(second));
        Assert.Equal(0, Module1.PlayerOnline(0));
        await LeaveAll(server, first, second);
    }

    [Fact]
    public void APortAlreadyHeldGivesOne()
    {
        // Holding the port on every interface makes Main's bind fail, so Main returns 1 without
        // waiting for any player.
        TcpListener holder = new TcpListener(IPAddress.Any, 0);
        holder.Start();
        Assert.Equal(1, Module1.Main(new[] { "2", ((IPEndPoint)holder.LocalEndpoint).Port.ToString() }));
        holder.Stop();
    }
}
