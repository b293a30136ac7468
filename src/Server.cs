// The game server: players join, their pockets are relayed to everyone online, they leave.
internal partial class Module1
{
    /// <summary>
    /// Bit i is set while player i is online: Main sets it when player i is accepted and
    /// PlayerLeaves clears it. The relay loop runs until no bit is left.
    /// </summary>
    internal static int PlHere;
    internal static uint[] PlSocket = new uint[32];

    internal static unsafe int Main(string[] args)
    {
        // Both arguments are optional: the player count (default 2) and the port (default 7000).
        // Text that isn't a number in range makes the Parse calls throw.
        int players = args.Length > 0 ? int.Parse(args[0]) : 2;
        ushort port = args.Length > 1 ? ushort.Parse(args[1]) : (ushort)7000;

        WSAData data;
        // 0x0202 asks Winsock for version 2.2. The line printed next shows the host name and, when
        // gethostbyname finds the host, its first address.
        WSAStartup(0x0202, &data);
        sbyte* name = stackalloc sbyte[256];
        gethostname(name, 256);
        hostent* host = gethostbyname(name);
        System.Console.WriteLine(host == null ? new string(name) : new string(name) + " " + new string(inet_ntoa(*(in_addr*)host->h_addr_list[0])));

        uint listener = socket(2, 1, 0); // AF_INET, SOCK_STREAM
        // Family 2 is AF_INET. htons puts the port in network byte order, and address 0
        // (INADDR_ANY) listens on every interface.
        sockaddr address = new sockaddr { sa_family = 2, port = htons(port), address = new in_addr { s_addr = htonl(0) } };
        // The backlog equals the player count. A failed bind or listen ends Main with 1 before any
        // player is awaited.
        if (bind(listener, &address, sizeof(sockaddr)) != 0 || listen(listener, players) != 0)
        {
            System.Console.WriteLine("Port " + port + " can't be had");
            closesocket(listener);
            WSACleanup();
            return 1;
        }

        Pocket p;
        // Joining blocks and comes first, so nothing is relayed until every player has been
        // accepted. accept overwrites address with the joining peer's address, which is then
        // printed.
        for (int i = 0; i < players; i++)
        {
            int length = sizeof(sockaddr);
            PlSocket[i] = accept(listener, &address, &length);
            PlHere |= 1 << i;
            System.Console.WriteLine("Player " + i + " joined from " + new string(inet_ntoa(address.address)));

            // The welcome pocket carries one ServerMessage whose player field is the joiner's
            // index, so the first player to join is told 0.
            InitPocket(&p, 0, sizeof(ServerMessage));
            InitServerMessage((ServerMessage*)PocketData(&p))->player = (sbyte)i;
            p.bsize = sizeof(ServerMessage);
            SendPocket(&p, i);
            ClearPocket(&p);
        }

        InitPocket(&p);
        // Each pass calls ReceivePocket for every player in index order. A pocket of nonzero
        // length from a sender still online goes to every player, the sender included, and empty
        // pockets go nowhere.
        while (PlHere != 0)
            for (int i = 0; i < players; i++)
            {
                ReceivePocket(&p, i);
                if (PocketLength(&p) != 0 && PlayerOnline(i) != 0)
                    for (int to = 0; to < players; to++)
                        SendPocket(&p, to);
            }
        FreePocket(&p);

        closesocket(listener);
        WSACleanup();
        return 0;
    }

    internal static unsafe void MySend(int it, sbyte* bytes, int count)
    {
        MyMove(it, bytes, count, false);
    }

    internal static unsafe void MyRecv(int it, sbyte* bytes, int count)
    {
        MyMove(it, bytes, count, true);
    }

    // Moves exactly count bytes over player it's socket; when that fails, the player has gone.
    internal static unsafe void MyMove(int it, sbyte* bytes, int count, bool receive)
    {
        // Short transfers are resumed: with count 10 and a recv returning 4, bytes moves on by 4
        // and 6 bytes are still asked for. A return of 0 or less drops the player, and callers see
        // that only through PlayerOnline.
        while (count > 0 && PlayerOnline(it) != 0)
        {
            int moved = receive ? recv(PlSocket[it], bytes, count, 0) : send(PlSocket[it], bytes, count, 0);
            if (moved <= 0)
            {
                PlayerLeaves(it);
                return;
            }
            bytes += moved;
            count -= moved;
        }
    }

    internal static void PlayerLeaves(int it)
    {
        // Once the bit is cleared, later MyMove calls for this player stop at once. If it was the
        // last bit, Main's relay loop ends after its current pass.
        PlHere &= ~(1 << it);
        closesocket(PlSocket[it]);
        System.Console.WriteLine("Player " + it + " has left");
    }
}

internal unsafe struct Pocket
{
    internal sbyte* buf;
    internal int size;
    internal int bsize;
    internal int cur;
}

/// <summary>
/// type takes two bytes, so player sits at byte offset 2, where the tests read it.
/// </summary>
internal struct ServerMessage
{
    internal short type;
    internal sbyte player;
}

internal struct ClientMessage
{
}

/// <summary>
/// Size 16 matches an AF_INET address: a 2-byte family, a 2-byte port, a 4-byte address and 8
/// padding bytes.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 16)]
internal struct sockaddr
{
    internal ushort sa_family;
    internal ushort port; // sa_data of an AF_INET address: the port, then the address
    internal in_addr address;
}

internal struct in_addr
{
    internal uint s_addr;
}

internal unsafe struct hostent
{
    internal sbyte* h_name;
    internal sbyte** h_aliases;
    internal int h_addrtype;
    internal int h_length;
    internal sbyte** h_addr_list;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 408)]
internal struct WSAData
{
    internal ushort wVersion;
    internal ushort wHighVersion;
}

internal struct _EXCEPTION_POINTERS
{
}
