/*
 * Pairing, discovery on loopback and the private-address rule of the manual connection.
 */
namespace DirektDrop.Tests;

public class DeckClientTests
{
    [Fact]
    public async Task PairingNeedsTheOtherDevicesApproval()
    {
        var root = TestFolders.Create();
        await using var server = await TestFolders.Server(root);
        using var client = new DeckClient(Path.Combine(root, "client"), Path.Combine(root, "received"));
        var pc = new FoundPc("127.0.0.1", server.Port, "", "PC");
        string? shown = null, asked = null;

        // With no ApprovePair handler set on the server, pairing fails with an IOException, so a
        // fresh server grants no pairing by default.
        await Assert.ThrowsAsync<IOException>(() => client.Pair(pc, _ => { }));
        server.ApprovePair = (_, digits) => Task.FromResult(false);
        // A handler that answers false makes Pair throw with the refusal text, and the client
        // keeps no connection.
        var refused = await Assert.ThrowsAsync<IOException>(() => client.Pair(pc, _ => { }));
        Assert.Equal("Verbindung am Gerät abgelehnt.", refused.Message);
        Assert.Null(client.Connection);

        // The handler records the digits the server was asked to confirm and approves them. Shown
        // and asked are then compared, so the six digits the client displays must be the same ones
        // the other device approves.
        server.ApprovePair = (_, digits) => Task.FromResult((asked = digits) != null);
        await client.Pair(pc, digits => shown = digits);
        Assert.Matches("^[0-9]{6}$", shown);
        Assert.Equal(shown, asked);
        // After a granted pairing the connection carries the server's id and can call Catalog. A
        // freshly created server has nothing to list.
        Assert.Equal(server.ServerId, client.Connection?.Id);
        Assert.Empty(await client.Catalog());
    }

    [Fact]
    public async Task DiscoverFindsAServerOnLoopbackAndNothingOnAClosedPort()
    {
        // Broadcasts go to loopback so discovery stays on this machine. The variable is
        // process-wide, which is one reason the tests run in sequence.
        Environment.SetEnvironmentVariable("DIREKTDROP_BROADCAST", "127.0.0.1");
        int port = ResumeTests.FreePort(), discoveryPort = ResumeTests.FreePort();
        await using var server = new TransferServer(TestFolders.Create(), TestFolders.Create());
        // The second argument true makes this server discoverable on discoveryPort, unlike
        // TestFolders.Server, which passes false.
        await server.Start(port, true, discoveryPort);

        var found = Assert.Single(await DeckClient.Discover(discoveryPort, "127.0.0.1"));
        Assert.Equal((server.ServerId, port, "127.0.0.1"), (found.Id, found.Port, found.Host));
        // On a port where nothing answers, Discover returns an empty result instead of throwing,
        // and a null host is accepted.
        Assert.Empty(await DeckClient.Discover(ResumeTests.FreePort(), null));
    }

    [Fact]
    public void OnlyPrivateIPv4AddressesCountAsLocal()
    {
        Assert.True(DeckClient.PrivateHost("192.168.178.20"));
        // 172.31 is private and 172.32 is not, so this pair checks the upper edge of the 172.16 to
        // 172.31 block.
        Assert.True(DeckClient.PrivateHost("172.31.0.1"));
        Assert.True(DeckClient.PrivateHost("127.0.0.1"));
        Assert.False(DeckClient.PrivateHost("172.32.0.1"));
        Assert.False(DeckClient.PrivateHost("8.8.8.8"));
        Assert.False(DeckClient.PrivateHost(""));
    }
}
