// Stand-in for the BrilaTo named-pipe library (BrilaTo.NamedPipeWin32 server): System.IO.Pipes in byte mode with the frames of BrilaTo.NamedPipe.Frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using BrilaTo.NamedPipe;
using BrilaTo.NamedPipe.Sync;

namespace BrilaTo.NamedPipeWin32
{
    /// <summary>
    /// Accepts any number of clients in the background, one connection each; their requests wait
    /// until Update raises them on the caller's thread.
    /// </summary>
    public class Server : NamedPipe.Server
    {
        readonly string pipeName;
        readonly Dictionary<int, NamedPipeServerStream> clients = new Dictionary<int, NamedPipeServerStream>();
        readonly Shuttle<Tuple<Msg, ReplyWriter>> requests = new Shuttle<Tuple<Msg, ReplyWriter>>();
        NamedPipeServerStream listening;
        bool stopped;
        int lastClientId;

        public event Action<Msg, ReplyWriter> OnRequestReceived;

        public Server(string pipeName)
        {
            this.pipeName = pipeName;
        }

        public void Start()
        {
            new Thread(Accept) { IsBackground = true }.Start();
        }

        void Accept()
        {
            while (!stopped)
            {
                var pipe = listening = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                try
                {
                    pipe.WaitForConnection();
                }
                catch (Exception)
                {
                    // Stop closed the waiting pipe.
                    return;
                }
                int clientId = ++lastClientId;
                lock (clients)
                {
                    clients[clientId] = pipe;
                }
                new Thread(() => Receive(clientId, pipe)) { IsBackground = true }.Start();
            }
        }

        void Receive(int clientId, NamedPipeServerStream pipe)
        {
            try
            {
                var reader = new BinaryReader(pipe);
                while (true)
                {
                    var msg = Frame.Read(reader, out int msgId);
                    requests.Push(Tuple.Create(msg, new ReplyWriter(this, clientId, msgId)));
                }
            }
            catch (Exception)
            {
                // The client went away or the server stopped.
            }
            lock (clients)
            {
                clients.Remove(clientId);
                pipe.Dispose();
            }
        }

        public void Update()
        {
            var popped = requests.Pop();
            if (popped != null)
            {
                foreach (var request in popped)
                {
                    OnRequestReceived?.Invoke(request.Item1, request.Item2);
                }
            }
        }

        public void Stop()
        {
            stopped = true;
            listening?.Dispose();
            lock (clients)
            {
                foreach (var pipe in clients.Values)
                {
                    pipe.Dispose();
                }
            }
        }

        /// <summary>
        /// A client that has gone away gets no reply.
        /// </summary>
        public override void Reply(int clientId, int msgId, string topic, byte[] payload, Status status)
        {
            lock (clients)
            {
                if (clients.TryGetValue(clientId, out var pipe))
                {
                    try
                    {
                        Frame.Write(pipe, msgId, status, topic, payload);
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }
    }
}
