/*
 * Routes framed packets between several clients that all connect to one named pipe name, with each
 * client served by its own PipeServer instance. Start creates one waiting instance. When a client
 * connects, that instance gets an id, joins the shared list, a new waiting instance is created and
 * the reader loop starts. Registration/Setting packets name the connection, refusing duplicate
 * names, and send the refreshed connection list to every client. Other packets go to the named
 * receiver, or to every other client on broadcast. Callbacks arrive on pool threads, so _lock
 * guards the list and registration data they share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace brarenex.pipe
{
    public class Server
    {
        public event EventHandler<List<ClientConnectionInfoData>> ConnectionListChange;
        public event EventHandler<PacketEventArgs> PacketReceive;
        public event EventHandler<PacketEventArgs> PacketSend;
        public event EventHandler<string> PipeError;

        /// <summary>
        /// Guards _serverPipeList and _appRegistration, because the connect callback, the reader
        /// tasks and Stop can touch them from different threads at once.
        /// </summary>
        private readonly object _lock = new object();
        private List<PipeServer> _serverPipeList;
        private ClientConnectionInfo _appRegistration;
        /// <summary>
        /// The instance waiting for a client is not in _serverPipeList until its Connected event
        /// runs, so Stop closes it separately.
        /// </summary>
        private PipeServer _waitingPipe;
        private readonly string _pipeName;

        public Server(string pipeName)
        {
            _pipeName = pipeName;
        }

        /// <summary>
        /// The value lives in a static field on PipeServer, so setting it here changes the limit
        /// for every pipe in the process.
        /// </summary>
        public int MaxPacketsInBuffer { get => PipeServer.MaxPacketsInBuffer; set => PipeServer.MaxPacketsInBuffer = value; }

        public bool IsEnabled { get; set; }

        public class PacketEventArgs : EventArgs
        {
            public int ByteLength { get; protected set; }
            public ClientConnectionInfoData ClientConnectionInfoData { get; protected set; }
            public IPacketHeader Header { get; protected set; }

            public PacketEventArgs(int byteLength, ClientConnectionInfoData clientConnectionInfoData, IPacketHeader header)
            {
                ByteLength = byteLength;
                ClientConnectionInfoData = clientConnectionInfoData;
                Header = header;
            }
        }

        /// <summary>
        /// Calling Start again while enabled does nothing; otherwise it builds a fresh list and a
        /// registration whose own entry has id 0, then opens the first waiting pipe.
        /// </summary>
        public void Start()
        {
            if (IsEnabled)
                return;
            IsEnabled = true;
            _serverPipeList = new List<PipeServer>();
            _appRegistration = new ClientConnectionInfo(_pipeName) { ThisAppData = { ConnectionId = 0 } };
            CreateServer();
        }

        /// <summary>
        /// Closes the waiting pipe and each connected pipe under the lock; Close can block until
        /// pending writes finish.
        /// </summary>
        public void Stop()
        {
            if (!IsEnabled)
                return;
            IsEnabled = false;
            lock (_lock)
            {
                _waitingPipe?.Close();
                foreach (var s in _serverPipeList)
                    s.Close();
                _serverPipeList.Clear();
            }
        }

        /// <summary>
        /// All handlers are attached before WaitForConnection so an early connect cannot run
        /// without them; a failure is only reported through the console and PipeError, and no
        /// further waiting pipe is created.
        /// </summary>
        private void CreateServer()
        {
            try
            {
                var serverPipe = new PipeServer(_pipeName, 0);
                _waitingPipe = serverPipe;

                serverPipe.DataReceived += (sender, args) =>
                {
                    IPacketHeader header;
                    lock (_lock)
                        header = Packet.GetHeader(args.HeaderBytes, _appRegistration);
                    PacketReceive?.Invoke(this, new PacketEventArgs(args.HeaderBytes.Length + args.DataBytes.Length, serverPipe.ConnectionInfoData, header));
                    if (header.PacketType == PacketType.Registration
                        && header.Category == Category.Setting)
                    {
                        var registration = Packet.GetData(args.DataBytes);
                        var refused = false;
                        lock (_lock)
                        {
                            // The name in DataInfo is accepted only if no listed pipe already
                            // carries it; for example, with clients A and B connected, a third
                            // asking for A gets an Error packet and is dropped.
                            if (_serverPipeList.All(s => s.ConnectionInfoData.ConnectionName != registration.DataInfo))
                            {
                                serverPipe.ConnectionInfoData.ConnectionName = registration.DataInfo;
                                UpdateConnectionInfoDataList();
                            }
                            else
                            {
                                serverPipe.WriteBytes(Packet.GetBytes(_appRegistration, header.IdSender, PacketType.Registration, Category.Error, "client name exist, connect with another name"));
                                _serverPipeList.Remove(serverPipe);
                                refused = true;
                            }
                        }
                        // The refused pipe is closed after the lock is released, so other handlers
                        // are not held up while Close waits for pending writes.
                        if (refused)
                            serverPipe.Close();
                    }
                    else 
                        lock (_lock)
                            Send(header, args.HeaderBytes, args.DataBytes, serverPipe.ConnectionInfoData.ConnectionId);
                };

                // Runs once per client: the id is assigned before the pipe joins the list so
                // CreateConnectionId does not see it; the next waiting instance is opened before
                // reading starts, and the connection name stays empty until the client registers.
                serverPipe.Connected += (sender, args) =>
                {
                    lock (_lock)
                    {
                        serverPipe.ConnectionInfoData.ConnectionId = CreateConnectionId();
                        _serverPipeList.Add(serverPipe);
                        CreateServer();

                        serverPipe.ReaderAsync();
                    }
                };

                // Raised by the reader when the stream ends or a frame is invalid; the remaining
                // clients then receive the shortened list.
                serverPipe.PipeClosed += (sender, args) =>
                {
                    lock (_lock)
                    {
                        serverPipe.Close();
                        _serverPipeList.Remove(serverPipe);
                        UpdateConnectionInfoDataList();
                    }
                };

                serverPipe.PipeError += (sender, args) =>
                {
                    // The connection name is prefixed directly to the message, with no separator.
                    PipeError?.Invoke(this, serverPipe.ConnectionInfoData.ConnectionName + args);
                };

                serverPipe.WaitForConnection();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                PipeError?.Invoke(this, "create " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the lowest id from 1 to 249 not used by a listed pipe; for example, ids {1, 2,
        /// 4} give 3, and an empty or null list gives 1.
        /// </summary>
        private int CreateConnectionId()
        {
            if (_serverPipeList != null && _serverPipeList.Count > 0)
                for (var i = 1; i < 250; i++)
                    if (_serverPipeList.All(s => s.ConnectionInfoData.ConnectionId != i))
                        return i;
            return 1;
        }


        /// <summary>
        /// Update client name list including this client name list to Server client.
        /// </summary>
        public void UpdateConnectionInfoDataList()
        {
            // The list is rebuilt each time: this app's own entry (id 0), a BROADCAST entry with
            // id 255, then each connected pipe in list order; handlers of ConnectionListChange get
            // this same list instance, which the next update clears and refills.
            _appRegistration.AppDataList.Clear();
            _appRegistration.AppDataList.Add(_appRegistration.ThisAppData);

            _appRegistration.AppDataList.Add(new ClientConnectionInfoData { ConnectionName = "BROADCAST", ConnectionId = 255 });

            foreach (var s in _serverPipeList.Select(s => s.ConnectionInfoData))
                _appRegistration.AppDataList.Add(s);

            ConnectionListChange?.Invoke(this, _appRegistration.AppDataList);

            // One packet is built and written to every client; the size reported to PipeSend adds
            // the 11 header bytes that PipeServer reads before the data. Callers in this class
            // hold _lock while calling this method.
            var newPack = new Packet("", PacketType.Registration, Category.Setting, "AppData", DataType.Json, AppDataToBytes(_appRegistration.AppDataList));
            foreach (var s in _serverPipeList)
            {
                newPack.IdSender = _pipeName;
                s.WriteBytes(newPack.GetBytes(_appRegistration));
                PacketSend?.Invoke(this, new PacketEventArgs(newPack.DataLength + 11, s.ConnectionInfoData, newPack));
            }
        }

        /// <summary>
        /// Serializes the list with Newtonsoft.Json and encodes the text as UTF-8.
        /// </summary>
        public byte[] AppDataToBytes(List<ClientConnectionInfoData> data)
        {
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(data);
            return Encoding.UTF8.GetBytes(json);
        }

        /// <summary>
        /// An empty receiver or BROADCAST goes to every pipe except the one with the sender's
        /// connectionId; for example, sender 2 with pipes 1, 2, 3 reaches 1 and 3. Otherwise the
        /// first pipe whose name equals IdReceiver gets it, and with no match nothing is sent.
        /// </summary>
        public void Send(IPacketHeader header, byte[] headerBytes, byte[] packDataBytes, int connectionId)
        {
            if (header.IdReceiver == "" || header.IdReceiver == "BROADCAST")
            {
                byte[] packBytes = null;
                foreach (var s in _serverPipeList)
                {
                    if (s.ConnectionInfoData.ConnectionId != connectionId)
                    {
                        PacketSend?.Invoke(this, new PacketEventArgs(headerBytes.Length + packDataBytes.Length, s.ConnectionInfoData, header));
                        // The combined array is built once, on the first recipient, and shared by
                        // all writes.
                        if (packBytes == null)
                            packBytes = Combine(headerBytes, packDataBytes);
                        s.WriteBytes(packBytes);
                    }
                }

                return;
            }
            var receiverPipe = _serverPipeList.FirstOrDefault(s => s.ConnectionInfoData.ConnectionName == header.IdReceiver);
            if (receiverPipe != null)
            {
                PacketSend?.Invoke(this, new PacketEventArgs(headerBytes.Length + packDataBytes.Length, receiverPipe.ConnectionInfoData, header));
                receiverPipe.WriteBytes(Combine(headerBytes, packDataBytes));
            }
        }

        /// <summary>
        /// Concatenates the arrays in order; an 11-byte header and 5 data bytes give a 16-byte
        /// array.
        /// </summary>
        private byte[] Combine(params byte[][] arrays)
        {
            byte[] ret = new byte[arrays.Sum(a => a.Length)];
            int offset = 0;
            foreach (byte[] data in arrays)
            {
                System.Buffer.BlockCopy(data, 0, ret, offset, data.Length);
                offset += data.Length;
            }
            return ret;
        }
    }

    /// <summary>
    /// Wraps one NamedPipeServerStream instance: an asynchronous wait for a client, a background
    /// loop that reads length-prefixed frames, and asynchronous writes counted against a shared
    /// limit.
    /// </summary>
    internal class PipeServer
    {
        public class PipeEventArgs : System.EventArgs
        {
            public byte[] DataBytes { get; protected set; }
            public byte[] HeaderBytes { get; protected set; }

            public PipeEventArgs(byte[] headerBytes, byte[] dataBytes)
            {
                DataBytes = dataBytes;
                HeaderBytes = headerBytes;
            }
        }

        /// <summary>
        /// A write is refused only once the pending count exceeds this value, so with 30, a write
        /// at 30 pending is accepted and the next is refused.
        /// </summary>
        public static int MaxPacketsInBuffer = 30;
        public event EventHandler<EventArgs> Connected;
        public event EventHandler<PipeEventArgs> DataReceived;
        public event EventHandler<EventArgs> PipeClosed;
        public event EventHandler<string> PipeError;

        private System.IO.Pipes.NamedPipeServerStream _pipeStream;
        private readonly System.Threading.CancellationTokenSource _source;

        /// <summary>
        /// Number of WriteAsync calls not yet completed, changed with Interlocked because
        /// continuations finish on other threads.
        /// </summary>
        private int _bufferCount;

        public ClientConnectionInfoData ConnectionInfoData { get; set; }

        public PipeServer(string pipeName, int connectionId)
        {
            ConnectionInfoData = new ClientConnectionInfoData() { ConnectionId = connectionId, ConnectionName = "" };
            // On Windows the ACL gives the world SID read/write, and the current user may also
            // create new instances under the same name; on other platforms no security object is
            // passed.
            var ps = new System.IO.Pipes.PipeSecurity();
            ps.AddAccessRule(new System.IO.Pipes.PipeAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null),
                System.IO.Pipes.PipeAccessRights.ReadWrite,
                System.Security.AccessControl.AccessControlType.Allow));
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                ps.AddAccessRule(new System.IO.Pipes.PipeAccessRule(
                    System.Security.Principal.WindowsIdentity.GetCurrent().User,
                    System.IO.Pipes.PipeAccessRights.ReadWrite |
                    System.IO.Pipes.PipeAccessRights.CreateNewInstance,
                    System.Security.AccessControl.AccessControlType.Allow));

            // MaxAllowedServerInstances lets one instance per client share the name, and the
            // Asynchronous option supports BeginWaitForConnection and WriteAsync.
            _pipeStream = new System.IO.Pipes.NamedPipeServerStream(pipeName, System.IO.Pipes.PipeDirection.InOut,
              System.IO.Pipes.NamedPipeServerStream.MaxAllowedServerInstances, 
                System.IO.Pipes.PipeTransmissionMode.Byte,
                System.IO.Pipes.PipeOptions.WriteThrough | System.IO.Pipes.PipeOptions.Asynchronous,
                0, 0, Environment.OSVersion.Platform == PlatformID.Win32NT ? ps : null);

            _source = new System.Threading.CancellationTokenSource();
        }

        public void WaitForConnection()
        {
            _pipeStream.BeginWaitForConnection(PipeConnected, null);
        }

        /// <summary>
        /// Runs on a pool thread; after Close has cancelled the token it returns without ending the
        /// wait. Otherwise it pauses 50 ms before raising Connected.
        /// </summary>
        protected void PipeConnected(IAsyncResult ar)
        {
            if (_source.IsCancellationRequested)
                return;
            // client connected successfully
            _pipeStream.EndWaitForConnection(ar);
            System.Threading.Thread.Sleep(50);
            Connected?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Returns null instead of a task when cancelled, disconnected, over the limit or on an
        /// exception; the returned task completes once the pending counter is decremented.
        /// </summary>
        public Task WriteBytes(byte[] bytes)
        {
            try
            {
                if (_source.IsCancellationRequested)
                    return null;

                if (!_pipeStream.IsConnected)
                {
                    Console.WriteLine("Server Pipe ist nicht verbunden");
                    return null;
                }

                if (MaxPacketsInBuffer < _bufferCount)
                {
                    PipeError?.Invoke(this, "write buffer is full " + _bufferCount);
                    return null;
                }

                System.Threading.Interlocked.Increment(ref _bufferCount);
                return _pipeStream.WriteAsync(bytes, 0, bytes.Length).ContinueWith((t) => { return System.Threading.Interlocked.Decrement(ref _bufferCount); });
            }
            catch (Exception e)
            {
                PipeError?.Invoke(this, "write " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Each frame is an 11-byte header whose bytes 7 to 10 hold the data length as an Int32 in
        /// machine byte order, followed by that many data bytes. A length of 0 yields an empty data
        /// array. End of stream or a negative length raises PipeClosed and ends the loop, while
        /// other exceptions are reported and reading continues.
        /// </summary>
        public Task ReaderAsync()
        {
            return Task.Run(() =>
            {
                while (true)
                {
                    if (_source.IsCancellationRequested)
                        return;

                    try
                    {
                        var headerBytes = new byte[11];

                        if (!ReadExactly(headerBytes))
                        {
                            PipeClosed?.Invoke(this, System.EventArgs.Empty);
                            break;
                        }

                        var dataLength = BitConverter.ToInt32(headerBytes, 7);
                        if (dataLength < 0)
                        {
                            PipeError?.Invoke(this, "read invalid data length " + dataLength);
                            PipeClosed?.Invoke(this, System.EventArgs.Empty);
                            break;
                        }

                        var dataBytes = ReadData(dataLength);

                        if (dataBytes == null)
                        {
                            PipeClosed?.Invoke(this, System.EventArgs.Empty);
                            break;
                        }

                        DataReceived?.Invoke(this, new PipeEventArgs(headerBytes, dataBytes));
                    }
                    catch (Exception e)
                    {
                        PipeError?.Invoke(this, "read " + e.Message);
                    }
                }
            });
        }

        /// <summary>
        /// Reads in chunks of at most 81920 bytes until length bytes are collected; for example,
        /// 200000 takes at least three reads of up to 81920, 81920 and 38160. Returns null if the
        /// stream ends first.
        /// </summary>
        private byte[] ReadData(int length)
        {
            var chunk = new byte[Math.Min(length, 81920)];
            using (var ms = new System.IO.MemoryStream(chunk.Length))
            {
                while (ms.Length < length)
                {
                    var read = _pipeStream.Read(chunk, 0, (int)Math.Min(chunk.Length, length - ms.Length));
                    if (read == 0)
                        return null;
                    ms.Write(chunk, 0, read);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Loops because a single Read may return fewer bytes than requested; returns false on end
        /// of stream.
        /// </summary>
        private bool ReadExactly(byte[] buffer)
        {
            var offset = 0;
            while (offset < buffer.Length)
            {
                var length = _pipeStream.Read(buffer, offset, buffer.Length - offset);
                if (length == 0)
                    return false;
                offset += length;
            }
            return true;
        }

        /// <summary>
        /// Waits for pending writes (a spin on the counter off Windows, a pipe drain on Windows)
        /// before cancelling, so the reader and callbacks stop; the stream is then nulled, so later
        /// calls return at once.
        /// </summary>
        public void Close()
        {
            if (_pipeStream == null)
                return;

            try
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                    System.Threading.SpinWait.SpinUntil(() => _bufferCount <= 0);
                else if (_pipeStream.IsConnected)
                    _pipeStream.WaitForPipeDrain();
                _source.Cancel();
                _pipeStream.Close();
                _pipeStream.Dispose();
                _pipeStream = null;
            }
            catch (Exception e)
            {
                PipeError?.Invoke(this, "close " + e.Message);
            }
        }

        public void Flush()
        {
            _pipeStream.Flush();
        }
    }

}
