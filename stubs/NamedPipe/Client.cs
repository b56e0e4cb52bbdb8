// Stand-in for the BrilaTo named-pipe library (BrilaTo.NamedPipeWin32 client): System.IO.Pipes in byte mode with the frames of BrilaTo.NamedPipe.Frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using BrilaTo.NamedPipe;

namespace BrilaTo.NamedPipeWin32
{
    /// <summary>
    /// One connection to the server; a background thread collects the replies by message id.
    /// </summary>
    public class Client : IDisposable
    {
        readonly NamedPipeClientStream pipe;
        readonly Dictionary<int, Msg> replies = new Dictionary<int, Msg>();
        int lastMsgId;

        public Client(string pipeName)
        {
            pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
        }

        /// <summary>
        /// Throws TimeoutException (or IOException) when no server takes the connection in time.
        /// </summary>
        public void Connect(int timeoutMs)
        {
            pipe.Connect(timeoutMs);
            new Thread(Receive) { IsBackground = true }.Start();
        }

        void Receive()
        {
            try
            {
                var reader = new BinaryReader(pipe);
                while (true)
                {
                    var msg = Frame.Read(reader, out int msgId);
                    lock (replies)
                    {
                        replies[msgId] = msg;
                        Monitor.PulseAll(replies);
                    }
                }
            }
            catch (Exception)
            {
                // The server went away or the client was disposed.
            }
        }

        /// <summary>
        /// Sends the request and waits for the reply to it; TimeoutException when none comes in time.
        /// </summary>
        public Msg Request(string topic, byte[] payload, int timeoutMs)
        {
            int msgId = Interlocked.Increment(ref lastMsgId);
            lock (pipe)
            {
                Frame.Write(pipe, msgId, Status.OK, topic, payload);
            }
            var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
            lock (replies)
            {
                Msg reply;
                while (!replies.TryGetValue(msgId, out reply))
                {
                    var left = deadline - DateTime.Now;
                    if (left <= TimeSpan.Zero)
                    {
                        throw new TimeoutException("No reply to " + topic + " in " + timeoutMs + " ms");
                    }
                    Monitor.Wait(replies, left);
                }
                replies.Remove(msgId);
                return reply;
            }
        }

        public void Dispose()
        {
            pipe.Dispose();
        }
    }
}
