/*
 * These tests drive the RPC server over TCP through TestClient with key/value requests and check
 * the string replies against the simulated PLC's memory. The small helpers each wrap one call and,
 * apart from the raw reads, assert "True" in IsSucc, so a failure shows where it happens and not
 * later. Results are read back by handle, by index or as symbol fields. Writes pass their value
 * and args as XML-serialized text.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace AdsRouterApp.Tests
{
    /// <summary>
    /// Each test connects to its own AMS port, since the simulated PLC's memory is per port.
    /// </summary>
    public class AdsTests
    {
        static TestClient Connect(int amsPort)
        {
            var client = new TestClient();
            Assert.Equal("True", client.Call("Method", "Connect", "Port", amsPort.ToString())["IsSucc"]);
            return client;
        }

        static string CreateHandle(TestClient client, string name)
        {
            var reply = client.Call("Method", "CreateVariableHandle", "VariableName", name);
            Assert.Equal("True", reply["IsSucc"]);
            return reply["VariableHandle"];
        }

        /// <summary>
        /// Data is the base64 of the bytes read, and Size decides how many bytes are read.
        /// </summary>
        static byte[] ReadByHandle(TestClient client, string handle, int size)
        {
            return Convert.FromBase64String(client.Call("Method", "ReadAnyByVariableHandle", "VariableHandle", handle, "Size", size.ToString())["Data"]);
        }

        /// <summary>
        /// 16416 is the index group that ReadSymbolInfoRepliesTheSymbol expects the symbols to
        /// report, so an offset here reaches the same bytes that a handle does.
        /// </summary>
        static byte[] ReadByIndex(TestClient client, long indexOffset, int length)
        {
            return Convert.FromBase64String(client.Call("Method", "ReadAnyByIndex", "IndexGroup", "16416", "IndexOffset", indexOffset.ToString(),
                "Offset", "0", "Length", length.ToString())["Data"]);
        }

        /// <summary>
        /// The args key is left out when null, so the string length then comes from the value
        /// itself.
        /// </summary>
        static void WriteByHandle(TestClient client, string handle, string valueType, string value, string args = null)
        {
            var request = new List<string> { "Method", "WriteAnyByVariableHandle", "VariableHandle", handle, "valueType", valueType, "value", value };
            if (args != null)
                request.AddRange(new[] { "args", args });
            Assert.Equal("True", client.Call(request.ToArray())["IsSucc"]);
        }

        /// <summary>
        /// After the delete, both a second delete and a read by the same handle must fail, because
        /// the handle no longer resolves.
        /// </summary>
        [Fact]
        public void VariableHandlesAreCreatedAndDeleted()
        {
            using (var client = Connect(901))
            {
                string handle = CreateHandle(client, "MAIN.nCount");

                var reply = client.Call("Method", "CreateVariableHandle", "VariableName", "MAIN.nMissing");
                Assert.Equal("False", reply["IsSucc"]);
                Assert.Contains("MAIN.nMissing", reply["ErrorCode"]);

                Assert.Equal("True", client.Call("Method", "DeleteVariableHandle", "VariableHandle", handle)["IsSucc"]);
                Assert.Equal("False", client.Call("Method", "DeleteVariableHandle", "VariableHandle", handle)["IsSucc"]);
                Assert.Equal("False", client.Call("Method", "ReadAnyByVariableHandle", "VariableHandle", handle, "Size", "2")["IsSucc"]);
            }
        }

        [Fact]
        public void ReadSymbolInfoRepliesTheSymbol()
        {
            using (var client = Connect(902))
            {
                var reply = client.Call("Method", "ReadSymbolInfo", "VariableName", "MAIN.sText");
                Assert.Equal("True", reply["IsSucc"]);
                Assert.Equal("MAIN.sText", reply["Name"]);
                // 30 is the id of ADST_STRING in AdsDatatypeId.
                Assert.Equal("30", reply["DataType"]);
                Assert.Equal("ADST_STRING", reply["DataTypeName"]);
                Assert.Equal("16416", reply["IndexGroup"]);
                Assert.Equal("16", reply["IndexOffset"]);
                // 81 is the 80 characters of STRING(80) plus the closing zero.
                Assert.Equal("81", reply["Size"]);
                Assert.Equal("STRING(80) text", reply["Comment"]);
            }
        }

        [Fact]
        public void WriteAnyByHandleIsReadBack()
        {
            using (var client = Connect(903))
            {
                string total = CreateHandle(client, "MAIN.nTotal");
                WriteByHandle(client, total, "System.Int32", "<int>-70000</int>");
                Assert.Equal(-70000, BitConverter.ToInt32(ReadByHandle(client, total, 4), 0));

                string text = CreateHandle(client, "MAIN.sText");
                // With args 3, "abcdef" is cut to "abc" and 4 bytes are written, the last one
                // being zero. The fifth byte read is still zero because this port's memory starts
                // zeroed.
                WriteByHandle(client, text, "System.String", "<string>abcdef</string>", "<ArrayOfInt><int>3</int></ArrayOfInt>");
                Assert.Equal(new byte[] { 97, 98, 99, 0, 0 }, ReadByHandle(client, text, 5));

                // A List value type is refused by the server, and the test expects this exact
                // error text.
                var refused = client.Call("Method", "WriteAnyByVariableHandle", "VariableHandle", total,
                    "valueType", "System.Collections.Generic.List`1[[System.Int32]]", "value", "<ArrayOfInt><int>1</int></ArrayOfInt>");
                Assert.Equal("Unsupported value type: System.Collections.Generic.List`1[[System.Int32]]", refused["ErrorCode"]);
            }
        }

        [Fact]
        public void ReadAnyByIndexSeesWhatAnyClientOfThePortWrote()
        {
            using (var writer = Connect(904))
            using (var other = Connect(904))
            using (var otherPort = Connect(905))
            {
                // -2 as an Int16 is 0xFFFE, which is stored little-endian as FE FF at offset 0.
                WriteByHandle(writer, CreateHandle(writer, "MAIN.nCount"), "System.Int16", "<short>-2</short>");

                Assert.Equal(new byte[] { 0xFE, 0xFF }, ReadByIndex(writer, 0, 2));
                // A second client on port 904 sees the same bytes, while port 905 has its own
                // memory, which is still zero.
                Assert.Equal(new byte[] { 0xFE, 0xFF }, ReadByIndex(other, 0, 2));
                Assert.Equal(new byte[] { 0, 0 }, ReadByIndex(otherPort, 0, 2));
            }
        }

        [Fact]
        public void ReadWriteByIndexGivesAHandleByName()
        {
            using (var client = Connect(906))
            {
                WriteByHandle(client, CreateHandle(client, "MAIN.bReady"), "System.Boolean", "<boolean>true</boolean>");

                // 61443 is the stub's HandleByName group 0xF003. The name goes in as ASCII up to a
                // zero, and the 4 bytes of the reply are the new handle in little-endian order.
                var reply = client.Call("Method", "ReadWriteByIndex", "IndexGroup", "61443", "IndexOffset", "0",
                    "WritingBytes", Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("MAIN.bReady\0")), "ReadingLength", "4");
                Assert.Equal("True", reply["IsSucc"]);
                string handle = BitConverter.ToInt32(Convert.FromBase64String(reply["ReadingBytes"]), 0).ToString();
                // The boolean true written above is stored as the single byte 1.
                Assert.Equal(new byte[] { 1 }, ReadByHandle(client, handle, 1));

                // 61444 is any other group, which the stub rejects with NotSupportedException, so
                // the reply is "False".
                Assert.Equal("False", client.Call("Method", "ReadWriteByIndex", "IndexGroup", "61444", "IndexOffset", "0",
                    "WritingBytes", "", "ReadingLength", "4")["IsSucc"]);
            }
        }

        [Fact]
        public void WriteSymbolIsReadBack()
        {
            using (var client = Connect(907))
            {
                Assert.Equal("True", client.Call("Method", "WriteSymbol", "symbolPath", "MAIN.fSpeed", "valueType", "System.Double",
                    "value", "<double>2.5</double>", "reloadInfo", "false")["IsSucc"]);
                // MAIN.fSpeed is read back as the 8 bytes at offset 8 of the symbol group.
                Assert.Equal(2.5, BitConverter.ToDouble(ReadByIndex(client, 8, 8), 0));

                // Without args, the string length is Size - 1 = 80, so 81 bytes are written: "hi"
                // followed by zeros. Reading 3 bytes therefore gives 104, 105, 0.
                Assert.Equal("True", client.Call("Method", "WriteSymbol", "symbolPath", "MAIN.sText", "valueType", "System.String",
                    "value", "<string>hi</string>", "reloadInfo", "true")["IsSucc"]);
                Assert.Equal(new byte[] { 104, 105, 0 }, ReadByIndex(client, 16, 3));
            }
        }
    }
}
