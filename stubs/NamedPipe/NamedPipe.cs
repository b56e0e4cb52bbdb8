// Stand-in for the BrilaTo named-pipe library (BrilaTo.NamedPipe): the message, the reply writer and the frame format both ends share.
using System.IO;

namespace BrilaTo.NamedPipe
{
    public enum Status
    {
        OK,
    }

    public class Msg
    {
        public string Topic { get; set; }
        public byte[] Payload { get; set; }
    }

    public abstract class Server
    {
        public abstract void Reply(int clientId, int msgId, string topic, byte[] payload, Status status);
    }

    /// <summary>
    /// Answers one request: the reply goes back through the server to the client and message it came from.
    /// </summary>
    public class ReplyWriter
    {
        readonly Server server;

        public ReplyWriter(Server server, int clientId, int messageId)
        {
            this.server = server;
            ClientId = clientId;
            MessageId = messageId;
        }

        public int ClientId { get; }
        public int MessageId { get; }

        public void Reply(string topic, byte[] payload, Status status)
        {
            server.Reply(ClientId, MessageId, topic, payload, status);
        }
    }

    /// <summary>
    /// One frame on the pipe: message id, status, topic (length-prefixed UTF-8), payload length (-1 for
    /// null) and payload bytes. A frame is written with one Write so frames of other threads do not mix.
    /// </summary>
    static class Frame
    {
        public static void Write(Stream stream, int msgId, Status status, string topic, byte[] payload)
        {
            var buffer = new MemoryStream();
            var w = new BinaryWriter(buffer);
            w.Write(msgId);
            w.Write((int)status);
            w.Write(topic);
            w.Write(payload == null ? -1 : payload.Length);
            if (payload != null)
            {
                w.Write(payload);
            }
            stream.Write(buffer.GetBuffer(), 0, (int)buffer.Length);
            stream.Flush();
        }

        public static Msg Read(BinaryReader r, out int msgId)
        {
            msgId = r.ReadInt32();
            r.ReadInt32(); // status: callers only use topic and payload
            var msg = new Msg { Topic = r.ReadString() };
            int n = r.ReadInt32();
            msg.Payload = n < 0 ? null : r.ReadBytes(n);
            return msg;
        }
    }
}
