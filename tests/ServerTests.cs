/*
 * Drives a real Server over a named pipe, with simulated programs on the other end. Each test gets
 * a fresh instance, so a new random pipe name and a started server, and Dispose closes that test's
 * client pipes before stopping it. Server events and per-client packets go onto blocking queues,
 * so the test thread waits on them with a 20 s limit instead of sleeping. Expected id lists are
 * compared as strings in the order the server sends them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;

namespace brarenex.pipe.Tests
{
    // One class: xunit runs its tests one after another, and MaxPacketsInBuffer is static.
    public class ServerTests : IDisposable
    {
        private const int Timeout = 20000;
        /// <summary>
        /// A random suffix keeps each test's server off the pipe names of the others.
        /// </summary>
        private readonly string _pipeName = "brx" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly Server _server;
        private readonly List<Client> _clients = new List<Client>();
        private readonly BlockingCollection<string> _lists = new BlockingCollection<string>();
        private readonly BlockingCollection<string> _errors = new BlockingCollection<string>();

        public ServerTests()
        {
            _server = new Server(_pipeName);
            _server.ConnectionListChange += (sender, list) => _lists.Add(Names(list));
            _server.PipeError += (sender, error) => _errors.Add(error);
            _server.Start();
        }

        public void Dispose()
        {
            _clients.ForEach(c => c.Pipe.Dispose());
            _server.Stop();
        }

        private static string Names(IEnumerable<ClientConnectionInfoData> list)
        {
            return string.Join(",", list.Select(d => d.ConnectionName + ":" + d.ConnectionId));
        }

        private static List<ClientConnectionInfoData> ParseList(byte[] packet)
        {
            return JsonConvert.DeserializeObject<List<ClientConnectionInfoData>>(Encoding.UTF8.GetString(Packet.GetData(packet.Skip(11).ToArray()).Data));
        }

        /// <summary>
        /// Items that don't match are dropped, so a test can wait past intermediate states for the
        /// final one; it throws once no item arrives within the timeout.
        /// </summary>
        private static string Expect(BlockingCollection<string> queue, Func<string, bool> match)
        {
            while (queue.TryTake(out var item, Timeout))
                if (match(item))
                    return item;
            throw new TimeoutException("nothing matched");
        }

        /// <summary>
        /// Lists begin with the server's own entry, named after the pipe with id 0, and BROADCAST
        /// at 255, so List("alice:1") gives the pipe name followed by ":0,BROADCAST:255,alice:1".
        /// </summary>
        private string List(params string[] names)
        {
            return _pipeName + ":0,BROADCAST:255" + string.Concat(names.Select(n => "," + n));
        }

        // A program on the other end of the pipe: it queues every packet it reads and keeps its list.
        private class Client
        {
            public readonly NamedPipeClientStream Pipe;
            public readonly ClientConnectionInfo Info;
            private readonly BlockingCollection<byte[]> _received = new BlockingCollection<byte[]>();

            public Client(string pipeName, string name, bool read)
            {
                Pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
                Pipe.Connect(Timeout);
                Info = new ClientConnectionInfo(name);
                // With read false no task drains this pipe, so packets pile up on the server side,
                // which the buffer-limit test relies on.
                if (read)
                    Task.Run(() => ReadAll());
                Send("", PacketType.Registration, Category.Setting, name);
            }

            public byte[] Send(string receiver, PacketType type, Category category, string dataInfo, byte[] data = null)
            {
                var bytes = new Packet(receiver, type, category, dataInfo, DataType.String, data).GetBytes(Info);
                Pipe.Write(bytes, 0, bytes.Length);
                // The bytes are returned so tests can compare them with what the receiver reads,
                // which checks that the server forwards packets unchanged.
                return bytes;
            }

            public byte[] Next()
            {
                // Fails the test when nothing arrives within the timeout; a null packet marks the
                // end of the stream.
                Assert.True(_received.TryTake(out var packet, Timeout), "no packet");
                return packet;
            }

            public void ExpectList(string names)
            {
                // Discards list packets until one equals the expected names, skipping the lists
                // sent for earlier registrations.
                while (Names(ParseList(Next())) != names)
                {
                }
            }

            private void ReadAll()
            {
                var reader = new BinaryReader(Pipe);
                byte[] header;
                while ((header = reader.ReadBytes(11)).Length == 11)
                {
                    var data = reader.ReadBytes(BitConverter.ToInt32(header, 7));
                    var packet = header.Concat(data).ToArray();
                    // Info is updated before the packet is queued, so once Next returns a list,
                    // GetHeader on later packets maps ids with it.
                    if (Packet.GetData(data).DataInfo == "AppData")
                    {
                        Info.AppDataList.Clear();
                        Info.AppDataList.AddRange(ParseList(packet));
                    }
                    _received.Add(packet);
                }
                _received.Add(null);
            }
        }

        private Client Connect(string name, bool read = true)
        {
            var client = new Client(_pipeName, name, read);
            _clients.Add(client);
            return client;
        }

        private (Client, Client, Client) ThreeClients()
        {
            var clients = new[] { Connect("alice"), Connect("bob"), Connect("carol") };
            foreach (var client in clients)
                client.ExpectList(List("alice:1", "bob:2", "carol:3"));
            return (clients[0], clients[1], clients[2]);
        }

        [Fact]
        public void ClientsRegisterAndEveryOneGetsTheList()
        {
            var alice = Connect("alice");
            var bob = Connect("bob");

            Expect(_lists, l => l == List("alice:1", "bob:2"));
            alice.ExpectList(List("alice:1", "bob:2"));
            bob.ExpectList(List("alice:1", "bob:2"));
        }

        [Fact]
        public void ADuplicateNameIsRefusedAndItsPipeClosed()
        {
            Connect("alice");
            Expect(_lists, l => l == List("alice:1"));
            var again = Connect("alice");

            var refusal = again.Next();
            var header = Packet.GetHeader(refusal, again.Info);
            Assert.Equal((PacketType.Registration, Category.Error), (header.PacketType, header.Category));
            Assert.Equal("client name exist, connect with another name", Packet.GetData(refusal.Skip(11).ToArray()).DataInfo);
            Assert.Null(again.Next());
            Connect("carol");
            // The refused connection took no id, so carol gets 2.
            Assert.Equal(List("alice:1", "carol:2"), Expect(_lists, l => l.Contains("carol")));
        }

        [Fact]
        public void APacketForANameReachesThatClientAlone()
        {
            var events = new BlockingCollection<string>();
            _server.PacketReceive += (sender, args) => events.Add("receive " + args.ClientConnectionInfoData.ConnectionName + " " + args.ByteLength);
            _server.PacketSend += (sender, args) => events.Add("send " + args.ClientConnectionInfoData.ConnectionName + " " + args.ByteLength);
            var (alice, bob, carol) = ThreeClients();

            var bytes = alice.Send("bob", PacketType.Send, Category.Command, "hello", new byte[] { 1, 2, 3 });
            Assert.Equal(bytes, bob.Next());
            // ByteLength in both events is the whole packet, header included.
            Expect(events, e => e == "receive alice " + bytes.Length);
            Expect(events, e => e == "send bob " + bytes.Length);
            // The marker is the first packet carol reads, so the packet for bob never reached her.
            var marker = alice.Send("carol", PacketType.Send, Category.Command, "marker");
            Assert.Equal(marker, carol.Next());
        }

        [Fact]
        public void ABroadcastReachesEveryOtherClient()
        {
            var (alice, bob, carol) = ThreeClients();

            // An empty receiver and "BROADCAST" both reach every other client, and each sender's
            // next packet is someone else's, not its own broadcast.
            var fromAlice = alice.Send("", PacketType.Send, Category.Info, "to all");
            Assert.Equal(fromAlice, bob.Next());
            Assert.Equal(fromAlice, carol.Next());
            var fromBob = bob.Send("BROADCAST", PacketType.Send, Category.Info, "to all");
            Assert.Equal(fromBob, alice.Next());
            Assert.Equal(fromBob, carol.Next());
            var fromCarol = carol.Send("bob", PacketType.Send, Category.Info, "to bob");
            Assert.Equal(fromCarol, bob.Next());
        }

        [Fact]
        public void AClosedClientIsDroppedFromTheList()
        {
            var alice = Connect("alice");
            var bob = Connect("bob");
            alice.ExpectList(List("alice:1", "bob:2"));
            Expect(_lists, l => l == List("alice:1", "bob:2"));

            // Closing the pipe from the client side makes the server drop bob and send alice a new
            // list.
            bob.Pipe.Dispose();
            alice.ExpectList(List("alice:1"));
            Expect(_lists, l => l == List("alice:1"));
        }

        [Fact]
        public void WritesToAClientThatDoesNotReadStopAtTheLimit()
        {
            var max = _server.MaxPacketsInBuffer;
            _server.MaxPacketsInBuffer = 2;
            try
            {
                var alice = Connect("alice");
                Connect("lazy", read: false);
                alice.ExpectList(List("alice:1", "lazy:2"));

                // Six packets of 1 MiB (1 << 20 bytes) each, with lazy not reading, are enough for
                // the server to report a full buffer, prefixed with lazy's name.
                for (var i = 0; i < 6; i++)
                    alice.Send("lazy", PacketType.Send, Category.Transfer, "big", new byte[1 << 20]);
                Assert.StartsWith("lazy", Expect(_errors, e => e.Contains("write buffer is full")));
            }
            finally
            {
                _server.MaxPacketsInBuffer = max;
            }
        }

        [Fact]
        public void StopClosesEveryPipeAndStartWorksAgain()
        {
            // Stopping a server that was never started must not throw.
            new Server(_pipeName + "x").Stop();
            var alice = Connect("alice");
            var bob = Connect("bob");
            bob.ExpectList(List("alice:1", "bob:2"));

            _server.Stop();
            Assert.False(_server.IsEnabled);
            // Alice may still hold unread list packets, so drain until the end marker.
            while (alice.Next() != null)
            {
            }
            // Bob read his last list above, so only the end marker remains.
            Assert.Null(bob.Next());
            // No listener remains, so a connect attempt times out.
            Assert.Throws<TimeoutException>(() => new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut).Connect(1000));

            _server.Start();
            Connect("carol");
            // After a restart ids count from 1 again.
            Expect(_lists, l => l == List("carol:1"));
        }
    }
}
