/*
 * Exercises the line connections over loopback sockets: a client UDP connection that should read
 * only datagrams headed with its own client identifier, its recovery after a receive fails on a
 * refused port, and ConnectionTCP's line splitting, writing and disconnect detection. Each test
 * opens its own sockets on ports the system picks, and the assembly attribute runs tests one at a
 * time.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The scene, the servers' ports and ActionServer's state are shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ConnectionTests {
    [Fact]
    public void ClientConnectionUDPReadsItsOwnLinesOnceAndWritesMessageUDP() {
        using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        using (var udpClient = new UdpClient()) {
            var peerEndPoint = (IPEndPoint)peer.Client.LocalEndPoint;
            udpClient.Connect(peerEndPoint);
            var connection = new ClientConnectionUDP("client01", udpClient, peerEndPoint);
            var clientEndPoint = (IPEndPoint)udpClient.Client.LocalEndPoint;

            // The datagram is 14 ASCII bytes, "client01", ":" and "Hello"; MessageUDP splits it at
            // the first colon into head "client01" and line "Hello".
            peer.Send(Encoding.ASCII.GetBytes("client01:Hello"), 14, clientEndPoint);
            Assert.Equal("Hello", connection.BlockToReadLine(1000));
            // The line is handed out once, so a second read finds nothing and gives an empty
            // string after its wait.
            Assert.Equal("", connection.BlockToReadLine(200));
            // Another client's identifier, also 14 bytes: the connection is expected to drop it,
            // so the read stays empty.
            peer.Send(Encoding.ASCII.GetBytes("client02:Other"), 14, clientEndPoint);
            Assert.Equal("", connection.BlockToReadLine(500));

            connection.WriteLine("Hi");
            IPEndPoint from = null;
            // The written line is expected to arrive headed as MessageUDP builds it, identifier
            // then colon.
            Assert.Equal("client01:Hi", Encoding.ASCII.GetString(peer.Receive(ref from)));
            connection.Disconnect();
        }
        // No colon leaves the identifier empty, and "client1" has 7 chars, under IsValid's minimum
        // of 8.
        Assert.False(new MessageUDP("no head").IsValid());
        Assert.False(new MessageUDP("client1:id under 8 chars").IsValid());
    }

    [Fact]
    public void ClientConnectionUDPReceivesAgainAfterAFailedReceive() {
        int nPort;
        // Binds and closes a socket only to get a loopback port that nothing listens on.
        using (var closed = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) {
            nPort = ((IPEndPoint)closed.Client.LocalEndPoint).Port;
        }
        var peerEndPoint = new IPEndPoint(IPAddress.Loopback, nPort);
        using (var udpClient = new UdpClient()) {
            udpClient.Connect(peerEndPoint);
            var connection = new ClientConnectionUDP("client01", udpClient, peerEndPoint);
            // Nobody listens yet: the port is refused and the pending receive ends in an error.
            connection.WriteLine("Hello");
            Assert.Equal("", connection.BlockToReadLine(500));

            using (var peer = new UdpClient(peerEndPoint)) {
                var clientEndPoint = (IPEndPoint)udpClient.Client.LocalEndPoint;
                // Each datagram is 12 bytes, "client01:" plus a three-letter line.
                peer.Send(Encoding.ASCII.GetBytes("client01:One"), 12, clientEndPoint);
                peer.Send(Encoding.ASCII.GetBytes("client01:Two"), 12, clientEndPoint);
                // Gives both datagrams time to arrive before reading.
                Thread.Sleep(200);
                // Reads on another task, so a read that never returns fails the five-second wait
                // instead of hanging the test.
                var read = Task.Run(() => connection.BlockToReadLine(1000) + connection.BlockToReadLine(1000));
                Assert.True(read.Wait(5000));
                Assert.Equal("OneTwo", read.Result);
            }
            connection.Disconnect();
        }
    }

    [Fact]
    public void ConnectionTCPCarriesLinesBothWaysUntilThePeerCloses() {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using (var tcpClient = new TcpClient()) {
            tcpClient.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            var peer = listener.AcceptTcpClient();
            var connection = new ConnectionTCP(tcpClient);
            // Nothing buffered and a zero wait: Poll returns at once and the read gives an empty
            // string.
            Assert.Equal("", connection.BlockToReadLine(0));

            var writer = new StreamWriter(peer.GetStream()) { AutoFlush = true };
            // Three lines in one write; the "\r\n" after "Two" checks that BlockToReadLine trims
            // the carriage return.
            writer.Write("One\nTwo\r\nThree\n");
            Assert.Equal("One", connection.BlockToReadLine(1000));
            // AllReceivedLines is expected to hand out the lines still buffered, in order.
            Assert.Equal(new[] { "Two", "Three" }, connection.AllReceivedLines());

            connection.WriteLine("Up");
            Assert.Equal("Up", new StreamReader(peer.GetStream()).ReadLine());

            peer.Close();
            // Once the peer closes, Read returns 0 bytes, which sets the state Disconnected, and
            // with no line buffered the read is empty.
            Assert.Equal("", connection.BlockToReadLine(1000));
            Assert.Equal(Connection.EState.Disconnected, connection.State);
        }
        listener.Stop();
    }
}
