using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Net;


namespace Solberix.Cloud.Server.Tools
{
    /// <summary>
    /// WolService: Listens on port to receive {WOL} {IP} {MAC}
    /// </summary>
    public partial class CloudListenerService
    {
        /// <summary>
        /// Accepts connections on one port on its own thread, hands each accepted socket to the
        /// sync context and, while autoReadFromSocket is set, starts a read thread per socket. Each
        /// read thread performs one receive; the SocketReceived handler's result decides whether
        /// another read thread follows.
        /// </summary>
        public class TCPListener
        {
            #region Members (Private)
            protected Thread acceptThread;

            /// <summary>
            /// Backing fields of the two custom events below; they are only replaced through the
            /// CompareExchange loops in the accessors.
            /// </summary>
            private NewSocketAccepted mNewSocket;
            private SocketReceived mSocketDataReceived;
            #endregion

            #region Delegates & Events

            public delegate void NewSocketAccepted(TCPListener sender, Socket socket);
            public event NewSocketAccepted NewSocketEvent
            {
                add
                {
                    NewSocketAccepted orig;
                    NewSocketAccepted comp;

                    // Delegates are immutable, so Combine builds a new list. If another thread
                    // swaps mNewSocket between the read and the exchange, CompareExchange returns
                    // a different delegate and the loop retries with the fresh value, so no
                    // subscriber is lost.
                    do
                    {
                        orig = mNewSocket;
                        comp = (NewSocketAccepted)Delegate.Combine(orig, value);
                    } while (orig != System.Threading.Interlocked.CompareExchange(ref mNewSocket, comp, orig));
                }
                remove
                {
                    NewSocketAccepted orig;
                    NewSocketAccepted comp;

                    // Same retry loop as in add; Remove of a handler that is not subscribed
                    // returns the list unchanged.
                    do
                    {
                        orig = mNewSocket;
                        comp = (NewSocketAccepted)Delegate.Remove(orig, value);
                    } while (orig != System.Threading.Interlocked.CompareExchange(ref mNewSocket, comp, orig));
                }
            }

            /// <summary>
            /// Returning true makes the listener start another read on the same socket. With
            /// several subscribers only the last handler's return value counts, and with none
            /// reading stops.
            /// </summary>
            public delegate Boolean SocketReceived(TCPListener sender,SocketReadWriteData readwritedata);
            public event SocketReceived SocketReceivedEvent
            {
                add
                {
                    SocketReceived orig;
                    SocketReceived comp;

                    do
                    {
                        orig = mSocketDataReceived;
                        comp = (SocketReceived)Delegate.Combine(orig, value);
                    } while (orig != System.Threading.Interlocked.CompareExchange(ref mSocketDataReceived, comp, orig));
                }
                remove
                {
                    SocketReceived orig;
                    SocketReceived comp;

                    do
                    {
                        orig = mSocketDataReceived;
                        comp = (SocketReceived)Delegate.Remove(orig, value);
                    } while (orig != System.Threading.Interlocked.CompareExchange(ref mSocketDataReceived, comp, orig));
                }
            }

            #endregion Delegates & Events

            #region Members (Protected)
            /// <summary>
            /// Stays -1 until the constructor stores the real port.
            /// </summary>
            protected int serverPort = -1;
            /// <summary>
            /// A plain SynchronizationContext: Post queues the callback to the thread pool, and
            /// Send runs it synchronously on the calling thread.
            /// </summary>
            protected SynchronizationContext sync = new SynchronizationContext();
            /// <summary>
            /// Set by Stop and polled by the accept loop and every read loop on each round; Start
            /// resets it, so the listener can be started again.
            /// </summary>
            protected ManualResetEvent terminate = new ManualResetEvent(false);
            protected bool autoReadFromSocket = true;
            /// <summary>
            /// Upper bound for a single Receive, so one handler call sees at most 1024 new bytes.
            /// </summary>
            protected int bufferSize = 1024;//1024 byte
            #endregion Members (Protected)

            #region Constructor

            public TCPListener(int serverport)
            {
                serverPort = serverport;
            }
            #endregion

            #region Public Functions

            /// <summary>
            /// Start the accept thread
            /// </summary>
            public void Start()
            {
                // Reset before the thread starts, otherwise an earlier Stop would end the new
                // accept loop at once.
                terminate.Reset();

                acceptThread = new Thread(new ParameterizedThreadStart(procAcceptThread));
                // The port goes in as the thread argument and is unboxed as an int in
                // procAcceptThread.
                acceptThread.Start(serverPort);
            }

            /// <summary>
            /// Accept loop. It polls Pending instead of blocking in AcceptSocket, so terminate is
            /// checked at least every ~100 ms.
            /// </summary>
            protected void procAcceptThread(Object port)
            {
                Boolean bStop = false;
                TcpListener listener = null;

                // WaitOne(1) both checks for Stop and adds a 1 ms pause; the loop ends only when
                // terminate is set.
                while (!bStop && !terminate.WaitOne(1))
                {
                    try
                    {
                        // The listener is created inside the try, so a failed bind (port in use)
                        // is retried 100 ms later instead of ending the thread.
                        if (listener == null)
                        {
                            listener = new TcpListener(IPAddress.Any, (int)port);
                            listener.Start();
                        }

                        if (!listener.Pending())
                        {
                            System.Threading.Thread.Sleep(100);
                            continue;
                        }
                        else
                        {
                            //accept the new tcpconnection
                            Socket socket = listener.AcceptSocket();

                            //to avoid thread handling issues and perhaps operator interfacing
                            //give the new socket connection to the managed main/gui thread
                            sync.Post(new SendOrPostCallback(onAcceptedSocket), socket);
                        }

                    }
                    catch (Exception)
                    {
                        // port in use or a failed accept: the listener is started again on the next round
                        try { listener?.Stop(); } catch { }
                        listener = null;
                        System.Threading.Thread.Sleep(100);
                    }
                }
                // Frees the port once the loop has ended; errors while stopping are ignored.
                try
                {
                    if (listener != null)
                    {
                        // stop server
                        listener.Stop();
                    }
                }
                catch { }
            }

            /// <summary>
            /// Read loop for one receive round: retries every 100 ms timeout until data arrives,
            /// the peer closes, an error occurs or Stop is called.
            /// </summary>
            protected void procReadThread(Object socketReadWrite)
            {
                SocketReadWriteData srw = (SocketReadWriteData)socketReadWrite;

                Byte[] readbuffer = new Byte[bufferSize];
                // -1 means nothing received yet; Receive never returns a negative count, so the
                // first successful Receive ends the loop.
                int readamount = -1;
                bool isException = false;

                while (readamount < 0 && !terminate.WaitOne(1) && !isException)
                {
                    // The 100 ms timeout bounds how long a pending Stop goes unnoticed by this
                    // thread.
                    srw.AffiliatedSocket.ReceiveTimeout = 100; // in milliseconds
                    try
                    {
                        readamount = srw.AffiliatedSocket.Receive(readbuffer);
                    }
                    catch (SocketException sockex)
                    {
                        // 10035 = Sockets on nonblocking mode return 'would block' error code.
                        // 10060 = connection time-out.
                        // These two errors can by ignored.
                        // SocketException are thrown if a timeout happens. We need to wait for greater timeouts on this socket
                        if (sockex.ErrorCode == 10035 || sockex.ErrorCode == 10060)
                            readamount = -1;
                        else
                            isException = true;
                    }
                    catch
                    {
                        //possible std exception if the remote socket was terminated, so we must close current socket
                        isException = true;
                    }
                }

                if (!isException)
                {
                    // The bytes are appended to the socket's buffer, and the handler runs via Send
                    // on this read thread before the close check below.
                    if (readamount > 0)
                    {
                        srw.AddData(readbuffer, readamount);

                        sync.Send(new SendOrPostCallback(onReadSocketData), srw);
                    }

                    // Closes on an orderly remote shutdown (0 bytes) or on Stop. After data
                    // without Stop the socket stays open, so the handler's decision to read again
                    // can take effect.
                    if (readamount == 0 || terminate.WaitOne(1))
                    {
                        srw.Close();
                    }
                }
                else
                {
                    srw.Close();
                }
            }

            /// <summary>
            /// Runs on a thread-pool thread through Post. NewSocketEvent handlers see the socket
            /// before any read on it starts.
            /// </summary>
            protected void onAcceptedSocket(Object acceptedsocket)
            {
                Socket socket = (Socket)acceptedsocket;

                if (mNewSocket != null)
                {
                    mNewSocket(this, socket);
                }

                if (autoReadFromSocket)
                {
                    // One SocketReadWriteData per connection; it is passed on to every later read
                    // thread of that socket, so partial lines collect across receives.
                    WaitForSocketData(new SocketReadWriteData(socket));
                }

            }

            protected void onReadSocketData(Object readData)
            {
                SocketReadWriteData sdata = (SocketReadWriteData)readData;
                Boolean bContinue = false;

                if (mSocketDataReceived != null)
                {
                    bContinue = mSocketDataReceived(this, sdata);
                }

                if (bContinue)
                {
                    WaitForSocketData(sdata);
                }
            }

            /// <summary>
            /// Starts a dedicated thread for the next receive round on this socket; the thread ends
            /// after that round.
            /// </summary>
            public void WaitForSocketData(SocketReadWriteData data)
            {
                Thread thread;
                thread = new Thread(new ParameterizedThreadStart(procReadThread));
                thread.Start(data);
            }

            /// <summary>
            /// Stop the accept thread.
            /// </summary>
            public void Stop()
            {
                // Only signals. The accept thread ends within about 100 ms, and read threads end
                // within their receive timeout; nothing waits for them.
                terminate.Set();
            }

            #endregion Public Functions

            #region SocketReadWriteData

            /// <summary>
            /// Per-connection receive buffer with send helpers. It has no locking and relies on
            /// only one read thread and handler at a time per socket.
            /// </summary>
            public class SocketReadWriteData
            {
                #region Members (Protected)
                protected Socket socket;
                #endregion

                #region Public members
                /// <summary>
                /// Returns the Socket this SocketReadWriteData instance works on.
                /// </summary>
                public Socket AffiliatedSocket
                {
                    get { return socket; }
                }
                #endregion

                #region Members (Protected)
                /// <summary>
                /// Holds received bytes not yet consumed by ReadUntil; a line may be spread over
                /// several receives.
                /// </summary>
                protected List<byte> readBuffer = new List<byte>();
                #endregion

                #region Constructor

                public SocketReadWriteData(Socket affiliatedsocket, byte[] data, int amount)
                {
                    socket = affiliatedsocket;
                    AddData(data, amount);
                }

                public SocketReadWriteData(Socket affiliatedsocket)
                {
                    socket = affiliatedsocket;
                }

                #endregion

                #region Public Functions

                /// <summary>
                /// Adds the byte[] data to the internal buffer.
                /// </summary>
                /// <param name="data"></param>
                public void AddData(byte[] data)
                {
                    AddData(data, data.Length);
                }

                /// <summary>
                /// Adds 'amount' of bytes from 'data' to the internal buffer. (amount is the count of valid bytes in data)
                /// </summary>
                /// <param name="data"></param>
                /// <param name="amount"></param>
                public void AddData(byte[] data, int amount)
                {
                    // Copies the array into a new list, so the trimming in the list overload never
                    // touches the caller's array.
                    AddData(new List<byte>(data), amount);
                }

                /// <summary>
                /// Adds the List<byte> data to the internal buffer.
                /// </summary>
                /// <param name="data"></param>
                public void AddData(List<byte> data)
                {
                    AddData(data, data.Count);
                }

                /// <summary>
                /// Adds 'amount' of bytes from 'data' to the internal buffer. (amount is the count of valid bytes in data)
                /// </summary>
                /// <param name="data"></param>
                /// <param name="amount"></param>
                public void AddData(List<byte> data, int amount)
                {
                    // amount is clamped to the data length, and an amount of 0 or less adds
                    // nothing.
                    if (data.Count < amount)
                        amount = data.Count;

                    if (data != null && amount > 0)
                    {
                        // Trims the list passed in, so a caller using this overload directly loses
                        // the bytes past amount.
                        if (amount < data.Count)
                            data.RemoveRange(amount, data.Count - amount);

                        readBuffer.AddRange(data);
                    }
                }

                /// <summary>
                /// Returns a byte array until the byte 'sequence' is found. 
                /// The returned array contains in its last position the 'sequence' byte. All returned bytes will removed from the internal buffer.
                /// If 'sequence' byte wasn't found returns null.
                /// </summary>
                /// <example>
                /// Number of bytes received 5. readBuffer contains: { 0x65, 0x76, 0x0A, 0x56, 0x67 }
                /// 
                /// ReadUntil( 0x0A ) returns byte array { 0x65, 0x76, 0x0A }. Now readBuffer contains: { 0x56, 0x67 }
                /// </example>
                /// <param name="sequence"></param>
                /// <returns></returns>
                public byte[] ReadUntil(byte sequence)
                {
                    // find sequence byte.
                    int seqbyte = -1;
                    // count is not advanced after a match, so it stays at the delimiter index.
                    // retbuff then holds the bytes up to and including the delimiter.
                    int count = 0;
                    List<byte> retbuff = new List<byte>(readBuffer.Count);

                    while (seqbyte < 0 && count < readBuffer.Count)
                    {
                        retbuff.Add(readBuffer[count]);

                        if (readBuffer[count] == sequence)
                        {
                            seqbyte = count;
                        }
                        else
                        {
                            count++;
                        }
                    }

                    // verify that sequence byte was found.
                    if (seqbyte < 0)
                        return null;

                    // remove obsolete data from readbuffer.
                    readBuffer.RemoveRange(0, seqbyte + 1);

                    // return data until sequence byte.
                    return retbuff.ToArray();
                }

                /// <summary>
                /// Convenience method. Same like using ReadUntil(0x0A), except the returned bytes will be converted to a string.
                /// Returns null if there is no byte sequence until 0x0A in the byte buffer.
                /// </summary>
                /// <returns></returns>
                public string ReadLine()
                {
                    // Encoding.Default is the system ANSI code page on .NET Framework and UTF-8 on
                    // .NET Core. The returned string keeps the trailing "\n" and any "\r" before
                    // it.
                    return ReadLine(Encoding.Default);
                }

                /// <summary>
                /// Convenience method. Same like using ReadUntil(0x0A), except the returned bytes will be converted to a string.
                /// Returns null if there is no byte sequence until 0x0A in the byte buffer.
                /// </summary>
                /// <returns></returns>
                public string ReadLine(Encoding encoding)
                {
                    string ret = null;
                    byte[] data;

                    // Without a complete line the buffer is left untouched and null is returned,
                    // so the partial line waits for more data.
                    data = ReadUntil(0x0A);

                    if (data != null)
                    {
                        ret = encoding.GetString(data);
                    }

                    return ret;
                }

                /// <summary>
                /// Sends the string 'data' to the affiliated socket attaching '0x0D,0x0A'.
                /// </summary>
                /// <param name="data"></param>
                /// <returns></returns>
                public bool SendLine(string data)
                {
                    return SendLine(data, Encoding.Default);
                }

                /// <summary>
                /// Sends the string 'data' to the affiliated socket attaching '0x0D,0x0A'.
                /// </summary>
                /// <param name="data"></param>
                /// <returns></returns>
                public bool SendLine(string data, Encoding encoding)
                {
                    // "\r\n" is appended, so a peer reading up to 0x0A also receives the 0x0D.
                    return Send(data + "\r\n", encoding);
                }

                /// <summary>
                /// Sends the string 'data' to the affiliated socket.
                /// </summary>
                /// <param name="data"></param>
                /// <returns></returns>
                public bool Send(string data)
                {
                    return Send(data, Encoding.Default);
                }

                /// <summary>
                /// Sends the string 'data' to the affiliated socket.
                /// </summary>
                /// <param name="data"></param>
                /// <returns></returns>
                public bool Send(string data, Encoding encoding)
                {
                    byte[] buffer = encoding.GetBytes(data);

                    return Send(buffer);
                }

                /// <summary>
                /// Sends the byte[] 'buffer' to the affiliated socket.
                /// </summary>
                /// <param name="buffer"></param>
                /// <returns></returns>
                public bool Send(byte[] buffer)
                {
                    // True only when Send reports the whole buffer as sent.
                    int retVal = socket.Send(buffer);

                    return (retVal == buffer.Length);
                }

                /// <summary>
                /// Close the underlying socket 
                /// </summary>
                public void Close()
                {
                    socket.Close();
                }

                #endregion
            }
            #endregion SocketReadWriteData

        }
    }
}
