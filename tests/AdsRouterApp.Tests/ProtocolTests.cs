/*
 * These tests check the wire protocol itself. Messages are XML parameter lists that end with byte
 * 4, replies arrive in the order the requests were sent, and a client that sends nothing is
 * dropped while an active one stays served.
 */
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace AdsRouterApp.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void RequestGetsItsReply()
        {
            using (var client = new TestClient())
            {
                // This is the raw wire form of a call: an ArrayOfParameter followed by byte 4.
                var reply = client.Send("<ArrayOfParameter><Parameter><Key>Method</Key><Value>CheckAlive</Value></Parameter></ArrayOfParameter>\u0004");
                Assert.Equal("True", reply["IsSucc"]);

                Assert.Equal("True", client.Call("Method", "Close")["IsSucc"]);

                reply = client.Call("Method", "Foo");
                Assert.Equal("False", reply["IsSucc"]);
                // The misspelt "Unknow" is the text the server replies with.
                Assert.Equal("Unknow method call: Foo", reply["ErrorCode"]);
            }
        }

        [Fact]
        public void MessagesAreFramedByTheEndByteAcrossWrites()
        {
            using (var client = new TestClient())
            {
                // A message split across writes with a pause must be buffered until its end byte
                // arrives.
                client.Write("<ArrayOfParameter><Parameter><Key>Method</Key>");
                Thread.Sleep(300);
                var reply = client.Send("<Value>Foo</Value></Parameter></ArrayOfParameter>\u0004");
                Assert.Equal("Unknow method call: Foo", reply["ErrorCode"]);

                // Two whole messages and the start of a third arrive in one write. Each later
                // Send("") writes nothing and only reads the next queued reply.
                client.Write("<ArrayOfParameter><Parameter><Key>Method</Key><Value>A</Value></Parameter></ArrayOfParameter>\u0004"
                    + "<ArrayOfParameter><Parameter><Key>Method</Key><Value>B</Value></Parameter></ArrayOfParameter>\u0004<ArrayOfParameter>");
                Thread.Sleep(300);
                Assert.Equal("Unknow method call: A", client.Send("<Parameter><Key>Method</Key><Value>C</Value></Parameter></ArrayOfParameter>\u0004")["ErrorCode"]);
                Assert.Equal("Unknow method call: B", client.Send("")["ErrorCode"]);
                Assert.Equal("Unknow method call: C", client.Send("")["ErrorCode"]);
            }
        }

        [Fact]
        public void SilentClientIsClosedWhileOneSendingCheckAliveIsServed()
        {
            using (var alive = new TestClient())
            using (var silent = new TestClient())
            {
                var watch = Stopwatch.StartNew();
                // The alive client calls every 3 seconds for 12 seconds, while the silent one
                // sends nothing at all.
                while (watch.Elapsed.TotalSeconds < 12)
                {
                    Assert.Equal("True", alive.Call("Method", "CheckAlive")["IsSucc"]);
                    Thread.Sleep(3000);
                }

                Assert.Equal("True", alive.Call("Method", "CheckAlive")["IsSucc"]);
                // null means the read hit end of stream, so the server has closed the silent
                // connection.
                Assert.Null(silent.Send(""));
            }
        }
    }
}
