/*
 * Runs a named-pipe server on a background thread. It answers four topics with fixed JSON bodies
 * after a one-second delay and echoes any other topic at once. The constructor starts
 * WorkerThread, which owns the Win32 server and the pending replies. OnRequestReceived overwrites
 * the request's payload with the reply body and pushes a DelayOp into the shared WorkerData
 * shuttle. Each 100 ms pass of the loop polls the server, sends at most one ready pending reply,
 * then tries each newly popped op once.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using BrilaTo.NamedPipe;
using BrilaTo.NamedPipe.Sync;
using CyviVex.Models.NamedPipe;

namespace CyviVex.Metadata
{
    public class NamedPipeDevServer
    {
        /// <summary>
        /// Holds a reply until one second after the op is built, then sends it through the server
        /// by client and message id instead of through the writer. Returning true means the op is
        /// finished and can be dropped.
        /// </summary>
        public class DelayOp : Op
        {
            readonly Msg msg;
            readonly int clientId;
            readonly int msgId;
            readonly System.DateTime finish = System.DateTime.Now.AddSeconds(1);

            public DelayOp(Msg msg, ReplyWriter w)
            {
                this.msg = msg;
                this.clientId = w.ClientId;
                this.msgId = w.MessageId;
            }

            public bool Reply(Server s)
            {
                if (System.DateTime.Now >= finish)
                {
                    // The reply topic is "delay " plus the request topic, and the payload is the
                    // body OnRequestReceived stored in msg.
                    s.Reply(this.clientId, this.msgId, "delay " + this.msg.Topic, this.msg.Payload, Status.OK);
                    return true;
                }

                return false;
            }
        }

        class WorkerData
        {
            public CancellationToken cancelToken;
            /// <summary>
            /// Carries ops from the request handler to the worker loop, which treats a null Pop
            /// result as nothing queued.
            /// </summary>
            public readonly Shuttle<Op> ops = new Shuttle<Op>();

            public WorkerData(CancellationToken cancelToken)
            {
                this.cancelToken = cancelToken;
            }
        }
        interface Op 
        {
            bool Reply(Server s);
        };

        private const string PIPE_NAME = "brilatovr";

        public NamedPipeDevServer()
        {
            // Worker thread
            var cs = new CancellationTokenSource();
            
            WorkerData wd = new WorkerData(cs.Token);

            var thread = new Thread(() => { this.WorkerThread(wd); });
            // The worker never gets cancelled, so it must not keep the process alive.
            thread.IsBackground = true;
            thread.Start();
        }

        void WorkerThread(WorkerData data)
        {
            BrilaTo.NamedPipeWin32.Server server = new BrilaTo.NamedPipeWin32.Server(PIPE_NAME);
            server.OnRequestReceived += (msg, w) => OnRequestReceived(data, msg, w);

            server.Start();

            // This list is local to WorkerThread, so only this loop reads or changes it.
            var ops = new List<Op>();

            while (!data.cancelToken.IsCancellationRequested)
            {
                server.Update();

                // At most one ready op is sent and removed per pass. The break is required because
                // removing from a list inside foreach invalidates the enumerator. Three ops that
                // become ready together drain over three passes, about 300 ms.
                foreach (var op in ops)
                {
                    if (op.Reply(server))
                    {
                        ops.Remove(op);
                        break;
                    }
                }

                // Each new op gets one immediate Reply attempt. A DelayOp is still a second from
                // due at that point, so it normally joins the pending list.
                var incomingOps = data.ops.Pop();
                if (incomingOps != null)
                {
                    foreach (var op in incomingOps)
                    {
                        if (!op.Reply(server))
                        {
                            ops.Add(op);
                        }
                    }
                }

                // Polling interval; it bounds how late a due reply is sent.
                Thread.Sleep(100);
            }           

            server.Stop();
        }

        private void OnRequestReceived(WorkerData data, Msg msg, ReplyWriter w)
        {
            // A null payload is logged as length 0.
            int n = 0;
            if (msg.Payload != null)
            {
                n = msg.Payload.Length;
            }
            System.Console.WriteLine($"OnRequestReceived: {msg.Topic} length {n}");
            if (msg.Topic.Equals("getteams"))
            {
                // getteams answers with an empty JSON array.
                var teams = new List<Team>();

                msg.Payload = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(teams));
                data.ops.Push(new DelayOp(msg, w));
            }
            else if (msg.Topic.Equals("getcontent"))
            {
                // getcontent answers with a single Content entry whose error field is set.
                var spaces = new List<Content>();
                var e = new Content();
                e.error = "oh my";
                e.wid = "s.123";
                e.wname = "teh space";
                spaces.Add(e);

                msg.Payload = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(spaces));
                data.ops.Push(new DelayOp(msg, w));
            }
            else if (msg.Topic.Equals("createspace"))
            {
                if (msg.Payload != null)
                {
                    // The payload is parsed as a JSON object, and execution breaks into an
                    // attached debugger. The parsed value does not feed the reply.
                    var d = JObject.Parse(Encoding.UTF8.GetString(msg.Payload));
                    if (System.Diagnostics.Debugger.IsAttached)
                        System.Diagnostics.Debugger.Break();
                }

                var response = new CreateSpaceResponse()
                {
                    error = "",
                    spaceid = "s.x"                    
                };

                msg.Payload = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(response));
                data.ops.Push(new DelayOp(msg, w));
            }
            else if (msg.Topic.Equals("updatespace"))
            {
                // updatespace answers with the same empty error and space id as createspace.
                var response = new UpdateSpaceResponse()
                {
                    error = "",
                    spaceid = "s.x"
                };

                msg.Payload = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(response));
                data.ops.Push(new DelayOp(msg, w));
            }
            else
            {
                // Other topics are answered at once through the writer with "echo " plus the topic
                // and no payload. Nothing is sent when the writer is null.
                if (w != null)
                {
                    System.Console.WriteLine("OnRequestReceived reply");
                    w.Reply("echo " + msg.Topic, null, BrilaTo.NamedPipe.Status.OK);
                }
            }
        }
    }
}
