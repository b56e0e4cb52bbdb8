/*
 * Starts the development pipe server and talks to it through a client on the "brilatovr" pipe. A
 * getcontent request for team t.1 must take about a second and return one space, s.123. Any other
 * topic is echoed back at once as "echo " plus its name.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using BrilaTo.NamedPipeWin32;
using CyviVex.Metadata;
using CyviVex.Models.NamedPipe;
using Newtonsoft.Json;
using Xunit;

namespace CyviVex.Tests
{
    public class NamedPipeDevServerTests
    {
        [Fact]
        public void AnswersKnownTopicAfterASecondAndEchoesOthersAtOnce()
        {
            new NamedPipeDevServer();
            using (var client = new Client("brilatovr"))
            {
                client.Connect(5000);
                var watch = Stopwatch.StartNew();
                var reply = client.Request("getcontent", Encoding.UTF8.GetBytes("t.1"), 5000);
                // The bound is 0.9 rather than 1 to leave room for timer slack.
                Assert.True(watch.Elapsed.TotalSeconds >= 0.9);
                var spaces = JsonConvert.DeserializeObject<List<Content>>(Encoding.UTF8.GetString(reply.Payload));
                Assert.Equal("s.123", Assert.Single(spaces).wid);

                watch.Restart();
                reply = client.Request("ping", null, 5000);
                Assert.True(watch.Elapsed.TotalSeconds < 0.5);
                Assert.Equal("echo ping", reply.Topic);
            }
        }
    }
}
