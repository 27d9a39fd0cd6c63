/*
 * Runs a TCP connection on its own thread and moves bytes between the socket and one shared
 * message object. SocketThreadWorker takes a ConnectionData, tries IPv4 and then an IPv6 fallback
 * host, and dispatches INIT. Every 10 ms it then sends queued chunks and appends received bytes to
 * msg.InChunk, dispatching PARSE after each append. Outgoing data enters on the caller's thread:
 * GNetMsgBase.A raises OutChunkReady, and OnOutChunkReady queues a clone under inputQueueLock for
 * the worker to drain. Close, Suspend and Resume only set flags the loop reads, and socket errors
 * close the client and are reported as ERROR_STATUS or DESTROY.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

using Garvotia.SGS.Applogic;
using Garvotia.SGS.Events;

namespace Garvotia.SGS.Net
{
    class TCPSocketThread: ILoggerSource
    {
        internal struct ConnectionData
        {
            public string Host { get; set; }
            public int Port { get; set; }
            public uint SocketConnectionTimeout { get; set; }
            public uint SocketInactivityTimeout { get; set; }
        }

        // Host tried over IPv6 when IPv4 fails; {0} is the host with '-' for '.'. The variable
        // SGS_IPV6_FALLBACK_HOST, or a test, points it elsewhere, e.g. at localhost.
        internal static string Ipv6FallbackHostFormat = Environment.GetEnvironmentVariable("SGS_IPV6_FALLBACK_HOST") ?? "ec2-{0}.compute-1.amazonaws.com";

        /// <summary>
        /// These flags are read by the worker and set from other threads.
        /// </summary>
        private ThreadSafeValue<bool> shouldContinue = new ThreadSafeValue<bool>(true);
        private ThreadSafeValue<bool> suspended = new ThreadSafeValue<bool>(false);
        private ThreadSafeValue<bool> connected = new ThreadSafeValue<bool>(false);
        /// <summary>
        /// Guards inputQueue, which OnOutChunkReady fills on the sending thread and WriteStreamData
        /// drains on the worker.
        /// </summary>
        private object inputQueueLock = new Object();

        private TcpClient tcpClient;        
        private Queue<GNetChunk> inputQueue = new Queue<GNetChunk>();
        
        private IGNetMsgBase msg;
        private ILogger logger;
        private IEventDispatchable dispatcher;

        /// <summary>
        /// True only between a successful connect and the worker's teardown.
        /// </summary>
        public bool Connected { get { return connected.Value; } }
        public String ClassName { get{return "TCPSocketThread";} }
        
        internal TCPSocketThread(IGNetMsgBase msg, IEventDispatchable dispatcher, ILogger logger)
        {
            this.logger = logger;
            this.dispatcher = dispatcher;
            this.msg = msg;
        }

        /// <summary>
        /// The loop stops at its next check, then writes queued chunks one last time before
        /// disposing the client.
        /// </summary>
        internal void Close()
        {
            shouldContinue.Value = false;
        }

        /// <summary>
        /// While suspended, the loop keeps sleeping but does no socket I/O, so outgoing chunks wait
        /// in the queue.
        /// </summary>
        internal void Suspend()
        {
            suspended.Value = true;
        }

        internal void Resume()
        {
            suspended.Value = false;
        }

        internal void SocketThreadWorker(Object obj)
        {
            try
            {
                logger.Log("TCP Worker Created", this);

                // The client from the failed IPv4 attempt is closed before the IPv6 attempt
                // replaces tcpClient.
                var success = CreateTcpConnection(obj, ipv6Fallback:false);
                if (!success)
                {
                    ProperSocketClose();
                    success = CreateTcpConnection(obj, ipv6Fallback:true);
                }

                // The exception thrown below is caught by this method, so teardown still runs
                // after ERROR_STATUS is dispatched.
                if (!success || tcpClient.Client == null || !tcpClient.Connected)
                {
                    logger.Log("TCP Client Connection Failed", this);
                    ProperSocketClose();
                    dispatcher.Dispatch<NetLayerEvent>(new NetLayerEvent
                    {
                        Name = NetLayerEvent.ERROR_STATUS
                    });
                    throw new Exception("Tcp client connection timeout occured.");
                }

                logger.Log("TCP Client Connected", this);
                
                connected.Value = true;
                dispatcher.Dispatch<NetLayerEvent>(new NetLayerEvent
                {
                    Name = NetLayerEvent.INIT
                });

                // Exits when Close is called or when the client no longer reports itself
                // connected.
                while (shouldContinue.Value)
                {   
                    if (tcpClient.Connected)
                    {
                        SocketAction((Object o) => {
                            if (suspended.Value == false) {
                                CheckIsSocketActive();
                                WriteStreamData();
                                ReadStreamData();
                            }
                        });
                        // Sets the polling interval, so a queued chunk waits up to about 10 ms
                        // before it is written.
                        System.Threading.Thread.Sleep(10);
                    }
                    else
                    {                        
                        shouldContinue.Value = false;
                    }
                }

                // After the loop, chunks still queued are written once more; nothing is read.
                SocketAction((Object o) => {
                    if (suspended.Value == false) {
                        CheckIsSocketActive();
                        WriteStreamData();
                    }
                });

            }
            catch (System.Exception ex)
            {
                logger.Log(String.Format("TCP Worker Exception: {0}", ex.Message), this);
                shouldContinue.Value = false;
            }
            

            if (tcpClient != null)
                tcpClient.Dispose();
            connected.Value = false;

            // Removes the handlers attached in CreateTcpConnection, so the message object no
            // longer calls into this instance.
            msg.InChunkReady -= OnInChunkReady;
            msg.OutChunkReady -= OnOutChunkReady;
            

            logger.Log("Closing Socket Thread", this);
        }

        /// <summary>
        /// Builds a fresh TcpClient for the chosen address family, so each attempt starts with a
        /// new socket.
        /// </summary>
        private Boolean CreateTcpConnection(Object obj, Boolean ipv6Fallback)
        {
            try
            {
                tcpClient = new TcpClient(ipv6Fallback ? System.Net.Sockets.AddressFamily.InterNetworkV6 : System.Net.Sockets.AddressFamily.InterNetwork);
                tcpClient.ReceiveBufferSize = 8192;
                var connectionData = (ConnectionData)obj;
                // Both timeouts come from SocketInactivityTimeout in milliseconds, cast from uint
                // to int.
                tcpClient.ReceiveTimeout = (int)connectionData.SocketInactivityTimeout;
                tcpClient.SendTimeout    = (int)connectionData.SocketInactivityTimeout;
                tcpClient.NoDelay = true;

                // Removing before adding leaves one subscription per handler across the two
                // connection attempts.
                msg.InChunkReady -= OnInChunkReady;
                msg.OutChunkReady -= OnOutChunkReady;
               
                msg.InChunkReady += OnInChunkReady;
                msg.OutChunkReady += OnOutChunkReady;

                logger.Log("TCP Client Begin Connect", this);
                // For the fallback, dots in the host become dashes, e.g. a.b.c becomes a-b-c,
                // before it is formatted into Ipv6FallbackHostFormat.
                var host = connectionData.Host.Replace('.', '-');
                var dns  = ipv6Fallback ? String.Format(Ipv6FallbackHostFormat, host) : connectionData.Host;
                logger.Log(dns, null);

                IAsyncResult result = tcpClient.BeginConnect(dns, connectionData.Port, null, null);
                // Waits at most SocketConnectionTimeout milliseconds; false here makes the caller
                // try the fallback or give up.
                Boolean connectedInTime = result.AsyncWaitHandle.WaitOne((int)connectionData.SocketConnectionTimeout);
                // On a timeout the connect is left pending; ProperSocketClose closes the client.
                if (connectedInTime)
                    tcpClient.EndConnect(result);
                
                return connectedInTime;
            }
            catch(Exception ex) 
            {
                logger.Log(String.Format("CreateTcpConnection Exception: {0}", ex.Message), this);
                return false;
            }
        }

        private void WriteStreamData()
        {
            lock (inputQueueLock)
            {
                // Only each chunk's Length bytes of GetBuffer are sent; the loop stops if the
                // connection drops partway through the queue.
                while (inputQueue.Count > 0 && tcpClient.Connected)
                {
                    GNetChunk chunk = inputQueue.Dequeue();
                    tcpClient.GetStream().Write(chunk.GetBuffer(), 0, (int)chunk.Length);
                    tcpClient.GetStream().Flush();
                }
            }
        }

        private void ReadStreamData()
        {
            BinaryReader binaryReader = new BinaryReader(tcpClient.GetStream());
            while (tcpClient.Connected && tcpClient.Available > 0)
            {                
                // Bytes are appended at the end and the read position is restored, so a message
                // Parse has only partly received stays intact.
                long positionInChunk = msg.InChunk.Position;
                msg.InChunk.Position = msg.InChunk.Length;
                msg.InChunk.Write(binaryReader.ReadBytes(tcpClient.Available));
                msg.InChunk.Position = positionInChunk;

                // PARSE is dispatched once per append, from the worker thread.
                dispatcher.Dispatch<NetLayerEvent>(new NetLayerEvent
                {
                    Name = NetLayerEvent.PARSE
                });
            }
        }

        private void CheckIsSocketActive()
        {
            // Poll reports readable both when data is waiting and when the peer has closed. A
            // zero-byte Peek tells the two apart, and a close is reported as ERROR_STATUS without
            // stopping the loop here.
            if (tcpClient.Connected && tcpClient.Client.Poll(0, SelectMode.SelectRead)) {
                byte[] buff = new byte[1];
                if (tcpClient.Client.Receive(buff, SocketFlags.Peek) == 0) {
                     dispatcher.Dispatch<NetLayerEvent>(new NetLayerEvent
                    {
                        Name = NetLayerEvent.ERROR_STATUS
                    });
                }
            }
        }

        /// <summary>
        /// Errors while closing are logged and swallowed so teardown can go on; connected is
        /// cleared only if Close did not throw.
        /// </summary>
        private void ProperSocketClose()
        {
            try {
                if (tcpClient.Client != null && tcpClient.Connected) {
                    tcpClient.GetStream().Close();
                }
                tcpClient.Close();
                connected.Value = false;
            } catch (Exception ex) {
                logger.Log(ex.Message, this);
            }
        }

        /// <summary>
        /// Turns the four caught exception kinds into a closed client plus an event: DESTROY for a
        /// disposed object, ERROR_STATUS for the rest. Other exceptions propagate to the caller.
        /// </summary>
        private void SocketAction(Action<Object> socketAction)
        {
            try
            {
                socketAction(null);
            } 
            catch (ObjectDisposedException ex)
            {
                logger.Log(ex.Message, this);
                ProperSocketClose();

                dispatcher.Dispatch<NetLayerEvent>(new NetLayerEvent
                {
                    Name = NetLayerEvent.DESTROY
                });
            } 
            catch (SocketException ex)
            {
                logger.Log(ex.Message, this);
                ProperSocketClose();

                dispatcher.Dispatch<NetLayerEvent>(new NetLayerEvent
                {
                    Name = NetLayerEvent.ERROR_STATUS
                });
            } catch (IOException ex) {
                logger.Log(ex.Message, this);
                ProperSocketClose();

                dispatcher.Dispatch<NetLayerEvent>(new NetLayerEvent {
                    Name = NetLayerEvent.ERROR_STATUS
                });
            } catch (NullReferenceException ex) {
                logger.Log(ex.Message, this);
                ProperSocketClose();

                dispatcher.Dispatch<NetLayerEvent>(new NetLayerEvent {
                    Name = NetLayerEvent.ERROR_STATUS
                });
            }
        }

        #region Event Listeners
        /// <summary>
        /// Runs on whichever thread called Parse and forwards the message as a GNetMessageEvent.
        /// </summary>
        private void OnInChunkReady(GNetMsgBase obj)
        {
            dispatcher.Dispatch<GNetMessageEvent>(new GNetMessageEvent("GNetMsgBaseInChunkReady", obj));
        }

        private void OnOutChunkReady(GNetMsgBase obj)
        {
            SocketAction((Object o) => {
                // When not connected, the chunk is neither queued nor cleared, so the message is
                // not sent.
                if (tcpClient.Connected == false)
                {
                    return;
                }

                lock (inputQueueLock)
                {
                    // A clone is queued so OutChunk can be emptied at once and reused for the next
                    // message.
                    inputQueue.Enqueue((GNetChunk)obj.OutChunk.Clone());
                }
                    
                obj.OutChunk.SetLength(0);
                obj.OutChunk.Position = 0;
            });     
        }
        #endregion
    }
}
