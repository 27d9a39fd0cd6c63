/*
 * Manages one TCP connection from a host and port setting. SetHost keeps the host text and, when
 * it contains four dotted numbers, packs them into HostRaw; SetPort keeps a single port. Connect
 * stops any earlier worker thread, resets the shared Msg buffer and starts a new TCPSocketThread
 * on its own thread, passing it the host, port and both timeouts. Suspend, resume and close calls
 * go to that worker, so they depend on Connect having run first.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using Garvotia.SGS.Events;
using Garvotia.SGS.Applogic;


namespace Garvotia.SGS.Net
{
    public class GNetLayer : IGNetLayer, ILoggerSource
    {
        private struct ConnectionData
        {
            public string Host { get; set; }
            public int Port { get; set; }
            public int SocketConnectionTimeout { get; set; }
        }

        private ILogger logger;
        public IGNetMsgBase Msg;
        private string Host;
        private List<UInt16> Ports = new List<ushort>();
        private IEventDispatchable dispatcher;
        private TCPSocketThread tcpSocketThread;
        public UInt32 HostRaw { get; private set; }
        public UInt16 PortRaw { get; private set; }

        public UInt32 SocketInactivityTimeout { get; set; }
        private Thread socketThread;
        private uint socket_connection_timeout;

        public GNetLayer(ILogger logger, IEventDispatchable dispatcher, uint socket_connection_timeout)
        {
            this.socket_connection_timeout = socket_connection_timeout;
            this.logger = logger;
            this.dispatcher = dispatcher;
            // Default inactivity timeout. It is copied into the connection data at each Connect,
            // so changing it later does not affect a worker that is already running.
            SocketInactivityTimeout = 10000;
            Msg = new GNetMsgBase(logger);
        }

        ~GNetLayer()
        {
            // The finalizer closes the connection, which also dispatches OnDestroy if a worker was
            // ever started.
            Close();
        }

        public bool Connected
        {
            get
            {
                // Reports false until Connect has created a worker.
                return tcpSocketThread != null ? tcpSocketThread.Connected : false;
            }
        }

        public string ClassName
        {
            get { return "GNetLayer"; }
        }

        public void SetHost(string host)
        {
            // convert host to raw ip data
            Host = host;

            System.Text.RegularExpressions.Match ip_exp = System.Text.RegularExpressions.Regex.Match(host, @"(\d+)\.(\d+)\.(\d+)\.(\d+)");
            if (ip_exp.Success)
            {
                HostRaw = (UInt32.Parse(ip_exp.Groups[4].Value) << 24) +
                            (UInt32.Parse(ip_exp.Groups[3].Value) << 16) +
                            (UInt32.Parse(ip_exp.Groups[2].Value) << 8) +
                            (UInt32.Parse(ip_exp.Groups[1].Value));

            }
        }

        public void SetPort(UInt16 port)
        {
            // The list is replaced, so only the most recent port is kept.
            Ports = new List<ushort>();
            Ports.Add(port);

            PortRaw = port;
        }

        public void Connect()
        {
            // Connects using the stored host text, not HostRaw.
            Connect(Host, PortRaw);
        }

        private void Connect(string host, int port)
        {
            logger.Log(String.Format("Connect host:{0} port:{1}", host, port), this);

            // The old worker shares Msg, so it is stopped before the buffer is reset and handed to
            // a new worker.
            if (socketThread != null)
            {
                // Perform the cleanup for a new connection
                socketThread.Abort();
                socketThread = null;
            }

            // Reset the buffer
            Msg.Reset();

            // create a new tcp socket thread and start it
            tcpSocketThread = new TCPSocketThread(Msg, dispatcher, logger);

            socketThread = new Thread(new ParameterizedThreadStart(tcpSocketThread.SocketThreadWorker));
            // The hash code helps tell successive worker threads apart in diagnostics.
            socketThread.Name = "TCP Thread: " + socketThread.GetHashCode().ToString();
            socketThread.Start(new TCPSocketThread.ConnectionData() { Host = host, Port = port, SocketConnectionTimeout = socket_connection_timeout, SocketInactivityTimeout = SocketInactivityTimeout });
        }
        public void ClientSuspended()
        {
            tcpSocketThread.Suspend();
        }
        
        public void ClientResumed()
        {
            tcpSocketThread.Resume();
        }
        
        public void Close()
        {
            if (socketThread != null)
            {
                tcpSocketThread.Close();
                // OnDestroy is dispatched only when a worker thread has been started.
                dispatcher.Dispatch<NetLayerEvent>(new NetLayerEvent { Name = "OnDestroy" });
            }
        }
    }
}
