/*
 * Hosts a TCP service that relays each connected client's requests to its own TwinCAT ADS client.
 * Listen accepts sockets, registers each one as a ClientConnection in a shared list and starts a
 * background reader thread for it. That thread splits the byte stream on 0x04, turns each XML
 * parameter list into a key/value dictionary and passes it through HandleRequest to ExecuteMethod.
 * ExecuteMethod calls the client's TcAdsClient and writes back a 0x04-terminated XML reply. A
 * monitor thread started by the constructor counts seconds since each client's last CheckAlive and
 * drops stale clients. The sync lock guards the client list and the heartbeat counters these
 * threads share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Serialization;


using Logging;
using TwinCAT.Ads;
using Serialization2;
using ClientModels;


namespace RpcHosting
{
    class RpcServer
    {
        /// <summary>
        /// Prefix for every log line from this server; it is the same text as the tag in Program.
        /// </summary>
        private readonly string Tag = "AdsRouterServer";

        /// <summary>
        /// Taken by the accept loop, the monitor thread, removal and CheckAlive, so list changes
        /// and HeartbeatCount updates never interleave.
        /// </summary>
        private readonly object sync = new object();

        private readonly int listenPort;
        private readonly Thread threadMonitorStatus;
        /// <summary>
        /// An accepted client stays here until HandleRemoveClientConnection removes it; the monitor
        /// thread walks this list once per second.
        /// </summary>
        private readonly List<ClientConnection> listClients = new List<ClientConnection>();
        /// <summary>
        /// Number of one-second monitor ticks a client may go without CheckAlive before its
        /// connection is closed, so the default of 10 means about ten seconds.
        /// </summary>
        private int max_waiting_alive_msgs = 10;//若10秒内，没有心跳包，则关闭连接


        /// <summary>
        /// Starts the heartbeat monitor at once, before Listen is called. It is a background
        /// thread, so it does not keep the process alive on its own.
        /// </summary>
        public RpcServer(int listenPort)
        {
            this.listenPort = listenPort;

            this.threadMonitorStatus = new Thread(new ThreadStart(this.InternalPeriodicallyMonitorStatus));
            threadMonitorStatus.IsBackground = true;
            threadMonitorStatus.Start();
            
        }

        /// <summary>
        /// Never returns normally. An exception from creating or starting the listener on
        /// IPAddress.Any goes to the caller, while failures inside the loop are logged and the loop
        /// carries on.
        /// </summary>
        public void Listen()
        {
            TcpListener listener;
            listener = new TcpListener(IPAddress.Any, listenPort);
            listener.Start();
            Log.Info(Tag, string.Format("RPC Server started on port {0}", listenPort));

            while (true)
            {
                try
                {
                    // Accepted outside the lock, so waiting for a connection does not block the
                    // monitor thread or removals.
                    TcpClient tcpClient = listener.AcceptTcpClient();

                    // The client is added and its reader thread started inside one lock, so the
                    // monitor never sees a half-built entry. HeartbeatCount starts at 0, and
                    // AdsConnection stays null until a Connect request.
                    lock (sync)
                    {
                        var clientParam = new ClientConnection
                        {
                            TcpConnection = tcpClient,
                            DataStream = tcpClient.GetStream(),
                            HeartbeatCount = 0
                        };

                        listClients.Add(clientParam);

                        HandleNewClientConnection(clientParam);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(Tag, "AcceptTcpClient exception:" + ex.Message);

                    // The short pause keeps a repeatedly failing accept from spinning the CPU.
                    Thread.Sleep(100);
                }
            }

        }

        /// <summary>
        /// 作为心跳信号的监控
        /// </summary>
        private void InternalPeriodicallyMonitorStatus()
        {
            // Each pass copies the list and bumps every counter under the lock, then removes
            // expired clients from the copy. Working from the copy matters because
            // HandleRemoveClientConnection changes listClients, which would break an enumeration
            // of the live list.
            while (true)
            {
                try
                {
                    List<ClientConnection> listClientParams = new List<ClientConnection>();
                    lock (sync)
                    {
                        foreach (var o in this.listClients)
                        {
                            listClientParams.Add(o);
                        }

                        //心跳信号超时计数加1
                        foreach (var item in listClientParams)
                        {
                            // CheckAlive resets this to 0. With the limit at 10, a client whose
                            // last CheckAlive came just before a tick is dropped on the tenth tick
                            // after it, about ten seconds later.
                            item.HeartbeatCount = item.HeartbeatCount + 1;
                        }
                    }

                    //关闭连接
                    foreach (var item in listClientParams)
                    {
                        if (!(item.HeartbeatCount < max_waiting_alive_msgs))
                            HandleRemoveClientConnection(item, String.Format("Lost heartbeat over {0}s", max_waiting_alive_msgs));
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(Tag, "InternalPeriodicallyMonitorStatus exception:" + ex.Message);
                }
                finally
                {
                    // Sleeping in finally keeps the one-second period even after an exception, so
                    // a failing pass does not become a busy loop.
                    Thread.Sleep(1000);
                }

            }
        }

        /// <summary>
        /// Called by the monitor on timeout and by a reader thread when its loop ends. Each close
        /// has its own try, so a failure in one still lets the other closes and the list removal
        /// run.
        /// </summary>
        private void HandleRemoveClientConnection(ClientConnection clientParam, string reason)
        {
            try
            {
                lock (sync)
                {
                    try
                    {
                        if (clientParam.DataStream != null)
                        {
                            clientParam.DataStream.Close();
                        }
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        if (clientParam.TcpConnection != null)
                        {
                            clientParam.TcpConnection.Close();
                        }
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        if (clientParam.AdsConnection != null)
                        {
                            clientParam.AdsConnection.Close();
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // Clearing the fields means a later call for the same client skips all three
                    // closes, and the Remove then finds nothing. Such a call can come from the
                    // client's reader thread once its stream has been closed here.
                    clientParam.DataStream = null;
                    clientParam.TcpConnection = null;
                    clientParam.AdsConnection = null;

                    this.listClients.Remove(clientParam);
                    Log.Info(Tag, String.Format("Remove client connection, reason:{0}, client num:{1}", reason, listClients.Count));
                }
            }
            catch (Exception ex)
            {
                Log.Error(Tag, "HandleRemoveClientConnection exception:" + ex.Message);
            }
        }

        /// <summary>
        /// Runs inside Listen's lock, so the logged count already includes the new client. The
        /// per-client thread is a background thread and ends when ThreadProcHandleMessage returns
        /// after removing its client.
        /// </summary>
        private void HandleNewClientConnection(ClientConnection clientParam)
        {
            Log.Info(Tag, String.Format("Accept new client connection, client num:{0}", listClients.Count));

            var thread = new Thread(new ParameterizedThreadStart(ThreadProcHandleMessage));
            thread.IsBackground = true;
            thread.Start(clientParam);
        }

        /// <summary>
        /// 处理各个客户端发送过来的消息
        /// </summary>
        private void ThreadProcHandleMessage(object state)
        {
            // Any exception ends the loop and removes the client, with the exception message as
            // the reason. Causes include a closed socket, an oversized message, XML that fails to
            // parse, a missing Method key, or a reply that cannot be written.
            ClientConnection clientParam = (ClientConnection)state;
            try
            {
                NetworkStream stream = clientParam.DataStream;

                // readBuffer holds one socket read. singleRecBuffer accumulates bytes until
                // delimiters appear and carries any unterminated tail across reads.
                int readBufferSize = 10240;
                byte[] readBuffer = new byte[readBufferSize];
                int singleRecBufferSize = 1024 * 1024 * 5;//5MB
                byte[] singleRecBuffer = new byte[singleRecBufferSize];
                int singleRecLength = 0;
                while (true)
                {
                    // Read returns 0 when the peer closes the connection; this is turned into an
                    // exception so the client is removed.
                    int readBytes = stream.Read(readBuffer, 0, readBufferSize);

                    if (readBytes <= 0)
                    {
                        throw new Exception("Socket receiving length = 0");
                    }

                    // An unterminated message may not exceed 5 MB. For example, with 5,240,000
                    // bytes pending, a further read of 10,240 gives 5,250,240, which is over
                    // 5,242,880, so the connection is dropped.
                    if (singleRecLength + readBytes > singleRecBufferSize)
                    {
                        throw new Exception("Socket receiving queue overflow");
                    }

                    Array.Copy(readBuffer, 0, singleRecBuffer, singleRecLength, readBytes);
                    singleRecLength += readBytes;

                    // 0x04 marks the end of each message, the same byte SendReply appends to
                    // replies.
                    byte end = 4;

                    // Each read rescans from index 0, because the tail kept from the previous read
                    // is moved to the front below.
                    int singleRecStart = 0;//开始点

                    for (int i = singleRecStart; i < singleRecLength; i++)
                    {
                        if (singleRecBuffer[i] == end)
                        {
                            // The bytes between two delimiters form one message. An empty message,
                            // such as two adjacent 0x04 bytes, is skipped but still moves the
                            // start forward.
                            if (i - singleRecStart > 0)
                            {
                                //处理消息
                                if(singleRecLength > 100240)
                                    Log.Info(Tag, string.Format("Received a big data of {0} bytes from ADS client", singleRecLength));
                                // The big-data log checks the total bytes buffered, not this
                                // message's length. The message is then decoded as UTF-8 and
                                // parsed as a List<Parameter>.
                                string str
                                    = Encoding.UTF8.GetString(singleRecBuffer, singleRecStart, i - singleRecStart);
                               List<Parameter> parameters = Serialization2.XmlHelper.DeserializeXml<
                                   List<Parameter>>(str);
                                Dictionary<string, string> dic = new Dictionary<string, string>();
                                foreach (Parameter p in parameters)
                                {
                                    // Assigning through the indexer means a repeated key keeps its
                                    // last value instead of throwing.
                                    dic[p.Key] = p.Value;
                                }
                                // Requests run synchronously on this reader thread, so one
                                // client's commands are handled and answered in the order they
                                // arrived.
                                HandleRequest(clientParam, dic);
                               
                            }

                            //下一条消息的开始点
                            singleRecStart = i + 1;
                        }
                    }

                    //未结束的消息移到缓冲区开头
                    Array.Copy(singleRecBuffer, singleRecStart, singleRecBuffer, 0, singleRecLength - singleRecStart);
                    // Example: with 120 bytes buffered and the last delimiter at index 99,
                    // singleRecStart is 100. Bytes 100 to 119 move to the front and
                    // singleRecLength becomes 20.
                    singleRecLength -= singleRecStart;
                }
            }
            catch (Exception ex)
            {
                HandleRemoveClientConnection(clientParam, ex.Message);
            }
        }

        /// <summary>
        /// 这里是处理整条消息
        /// </summary>
        private void HandleRequest(ClientConnection clientParam, Dictionary<string, string> argsDic)
        {
            // A request without a Method key throws KeyNotFoundException here. It is logged and
            // rethrown, which ends the reader loop and removes the client; errors inside a method
            // are answered by ExecuteMethod instead.
            try
            {
                string method = argsDic["Method"];

                ExecuteMethod(clientParam, method, argsDic);
            }
            catch (Exception ex)
            {
                Log.Error(Tag, "HandleRequest exception:" + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// 回复消息给调用者
        /// </summary>
        protected void SendReply(NetworkStream stream, bool isSuccess, string errCode, string[] nameArray, string[] valueArray)
        {
            // The reply is a List<Parameter> holding IsSucc ("True" or "False") and ErrorCode,
            // then one entry per name. A null errCode becomes an empty string, and valueArray must
            // be at least as long as nameArray.
            if (!isSuccess)
            {
                Log.Error(Tag, string.Format("Reply error, {0}", errCode));
            }

            List<Parameter> replyList
                = new List<Parameter>();

            replyList.Add(new Parameter() { Key = "IsSucc", Value = isSuccess.ToString() });
            replyList.Add(new Parameter() { Key = "ErrorCode", Value = errCode == null ? "" : errCode });
            
            if (nameArray != null && valueArray != null)
            {
                for (int i = 0; i < nameArray.Length; i++)
                {
                    replyList.Add(new Parameter() { Key = nameArray[i], Value = valueArray[i] });
                }
            }

            string xmlStr = Serialization2.XmlHelper.SerializeToString(replyList);

            var bytes = Encoding.UTF8.GetBytes(xmlStr);

            // The UTF-8 bytes are copied into a buffer one byte longer, so the 0x04 terminator
            // goes out with the payload in a single Write.
            var buffer = new byte[bytes.Length + 1];
            Array.Copy(bytes, buffer, bytes.Length);
            buffer[bytes.Length] = 4;

            stream.Write(buffer, 0, buffer.Length);
            //对端在解析时，碰到0x04，认为一条消息结束，开始解析。但如果解析有异常则忽略该消息
        }

        /// <summary>
        /// 写入值的类型：只允许基本类型、字符串及其数组
        /// </summary>
        private static System.Type GetPlcValueType(string typeName)
        {
            // Type.GetType returns null for a name it cannot resolve, and the check below turns
            // that into an unsupported-type error. Array types are unwrapped to their element:
            // System.Int32[][] is accepted through System.Int32, while System.Decimal is rejected
            // as not primitive. The full array type is returned, not the element.
            System.Type type = System.Type.GetType(typeName);
            System.Type element = type;
            while (element != null && element.IsArray)
                element = element.GetElementType();
            if (element == null || !(element.IsPrimitive || element == typeof(string)))
                throw new Exception(string.Format("Unsupported value type: {0}", typeName));
            return type;
        }

        /// <summary>
        /// 这里是处理每个具体的方法调度
        /// </summary>
        protected virtual void ExecuteMethod(ClientConnection clientParam, string method, Dictionary<string, string> argsDic)
        {
            // Each case reads its arguments by exact key and sends one reply. A missing key, a
            // parse failure, an ADS error or a call before Connect (AdsConnection still null)
            // throws, and the outer catch answers with IsSucc False and the exception message.
            try
            {
                switch (method)
                {
                    case "Connect":
                        {
                            // Any earlier ADS client of this connection is closed before being
                            // replaced, so repeated Connect calls leave only one open; that client
                            // is closed again when the connection is removed.
                            int port = int.Parse(argsDic["Port"]);
                            if (clientParam.AdsConnection != null)
                            {
                                clientParam.AdsConnection.Close();
                            }
                            clientParam.AdsConnection = new TcAdsClient();

                            clientParam.AdsConnection.Connect(port);

                            SendReply(clientParam.DataStream, true, null, null, null);
                        }
                        break;
                    case "CreateVariableHandle":
                        {
                            string name = argsDic["VariableName"];
                            // The handle is returned as decimal text and belongs to this
                            // connection's ADS client; later handle-based requests parse it back
                            // with int.Parse.
                            int vh = clientParam.AdsConnection.CreateVariableHandle(name);
                            SendReply(clientParam.DataStream, true, null, new string[] { "VariableHandle" }, new string[] { vh.ToString() });
                            
                        }
                        break;
                    case "DeleteVariableHandle":
                        {
                            int vh = int.Parse(argsDic["VariableHandle"]);
                            clientParam.AdsConnection.DeleteVariableHandle(vh);
                            SendReply(clientParam.DataStream, true, null, null, null);
                        }
                        break;
                    case "ReadSymbolInfo":
                        {
                            string name = argsDic["VariableName"];
                            ITcAdsSymbol symbol = clientParam.AdsConnection.ReadSymbolInfo(name);
                            // DataType, and then its DataTypeId, are read by reflection on the
                            // runtime types. If either property is absent, GetProperty returns
                            // null, the GetValue call throws, and the client receives an error
                            // reply.
                            object typeInfo = symbol.GetType().GetProperty("DataType").GetValue(symbol, null);
                            AdsDatatypeId type= (AdsDatatypeId)typeInfo.GetType().GetProperty("DataTypeId").GetValue(typeInfo, null) ;
                            // The reply carries the type twice: DataType as the numeric enum value
                            // and DataTypeName as its enum name.
                            SendReply(clientParam.DataStream, true, null, new string[]
                            {
                                "Comment",
                               "DataType",
                                "IndexGroup","IndexOffset","Name","Size","DataTypeName",
                            }, new string[]
                            {
                                symbol.Comment,
                                ((int)type).ToString(),
                                symbol.IndexGroup.ToString(),
                                symbol.IndexOffset.ToString(),
                                symbol.Name,
                                symbol.Size.ToString(),
                                type.ToString()
                            });
                        }
                        break;
                    case "WriteAnyByVariableHandle":
                        {
                            int vh = int.Parse(argsDic["VariableHandle"]);
                            // valueType names a .NET type that GetPlcValueType checks, and value
                            // holds XML that XmlSerializer reads as that type.
                            System.Type type = GetPlcValueType(argsDic["valueType"]);

                            object obj = Serialization2.XmlHelper.DeserializeXmlAs(argsDic["value"], type);



                            // Three forms are possible: with no args key the two-argument WriteAny
                            // is called, an empty args value passes null, and otherwise args is
                            // XML for an int[] passed as the third argument.
                            if (argsDic.ContainsKey("args"))
                            {
                                if (!string.IsNullOrEmpty(argsDic["args"]))
                                {
                                    int[] args = Serialization2.XmlHelper.DeserializeXml<int[]>(argsDic["args"]);
                                    clientParam.AdsConnection.WriteAny(vh, obj, args);
                                }
                                else
                                {
                                    clientParam.AdsConnection.WriteAny(vh, obj, null);
                                }
                            }
                            else
                            {
                                clientParam.AdsConnection.WriteAny(vh, obj);
                            }


                            SendReply(clientParam.DataStream, true, null, null, null);
                        }
                        break;
                    case "ReadAnyByVariableHandle":
                        {
                            int varHandle = int.Parse(argsDic["VariableHandle"]);
                            int readLength = int.Parse(argsDic["Size"]);
                            // The stream is created with Size bytes, which sets the read length;
                            // the bytes are returned Base64-encoded under Data.
                            using (AdsStream rdStream = new AdsStream(readLength))
                            {
                                clientParam.AdsConnection.Read(varHandle, rdStream);

                                byte[] data = rdStream.ToArray();
                                SendReply(clientParam.DataStream, true, null, new string[] { "Data" }, new string[] { System.Convert.ToBase64String(data) });
                            }
                        }
                        break;
                    case "ReadAnyByIndex":
                        {
                            // Both are parsed as long, so values above int.MaxValue are accepted;
                            // Length sets the read size.
                            long indexGroup = long.Parse(argsDic["IndexGroup"]);
                            long indexOffset = long.Parse(argsDic["IndexOffset"]);
                            int offset = int.Parse(argsDic["Offset"]);
                            int length = int.Parse(argsDic["Length"]);
                            using (AdsStream rdStream = new AdsStream(length))
                            {
                                clientParam.AdsConnection.Read(indexGroup,indexOffset, rdStream);

                                byte[] data = rdStream.ToArray();
                                SendReply(clientParam.DataStream, true, null, new string[] { "Data" }, new string[] { System.Convert.ToBase64String(data) });
                            }
                        }
                        break;

                    case "ReadWriteByIndex":
                        {
                            long indexGroup = long.Parse(argsDic["IndexGroup"]);
                            long indexOffset = long.Parse(argsDic["IndexOffset"]);

                            // WritingBytes arrives Base64-encoded and ReadingLength sizes the
                            // result, which goes back Base64-encoded as ReadingBytes.
                            byte[] writingBytes = System.Convert.FromBase64String(argsDic["WritingBytes"]);
                            int readingLength = int.Parse(argsDic["ReadingLength"]);
                            using (AdsStream wrStream = new AdsStream(writingBytes))
                            {
                                using (AdsStream rdStream = new AdsStream(readingLength))
                                {
                                    clientParam.AdsConnection.ReadWrite(indexGroup, indexOffset,
                                        rdStream, wrStream);

                                    byte[] data = rdStream.ToArray();
                                    SendReply(clientParam.DataStream, true, null, new string[] { "ReadingBytes" },
                                        new string[] { System.Convert.ToBase64String(data) });

                                }
                            }
                        }
                        break;


                    case "WriteSymbol":
                        {
                            // This case has its own catch, so it answers failures here rather than
                            // through the outer catch. Success sends an empty ErrorCode, the same
                            // text a null one would produce.
                            try
                            {
                                string accessPath = argsDic["symbolPath"];
                                System.Type type = GetPlcValueType(argsDic["valueType"]);
                                object obj = Serialization2.XmlHelper.DeserializeXmlAs(argsDic["value"], type);
                                // reloadInfo must be text that bool.Parse accepts, such as True or
                                // false; anything else fails the request.
                                bool reloadInfo = bool.Parse(argsDic["reloadInfo"]);

                                clientParam.AdsConnection.WriteSymbol(accessPath, obj, reloadInfo);

                                SendReply(clientParam.DataStream, true, "", null, null);
                            }
                            catch (Exception ex)
                            {
                                SendReply(clientParam.DataStream, false, ex.Message, null, null);
                            }

                        }
                        break;


                    case "Close":
                        {
                            // Only acknowledges the request. The socket and the ADS client stay
                            // open until the peer disconnects or its heartbeats stop.
                            SendReply(clientParam.DataStream, true, "", null, null);
                        }
                        break;

                    //NOTE 心跳信号
                    case "CheckAlive":
                        {
                            // Locked because the monitor thread increments the same counter under
                            // sync; resetting it to 0 restarts the ten-tick window.
                            lock (sync)
                            {
                                clientParam.HeartbeatCount = 0;
                            }
                            SendReply(clientParam.DataStream, true, "", null, null);
                        }
                        break;


                    default:
                        // An unknown method gets an error reply, and the connection stays open.
                        SendReply(clientParam.DataStream, false, string.Format("Unknow method call: {0}", method), null, null);
                        break;
                }
            }
            catch (Exception ex)
            {
                // If this reply also fails to write, the exception goes up to the reader thread
                // and the client is removed.
                SendReply(clientParam.DataStream, false, ex.Message, null, null);
            }
            

        }
    }
}
