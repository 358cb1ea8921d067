// Stand-in for Beckhoff's TwinCAT.Ads and the PLC runtime behind it: a simulated PLC whose symbols
// come from PlcSymbols.txt and whose memory is one byte area per index group for each AMS port,
// zero at the start and shared by all clients connected to that port.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Every read and write resolves a handle or a name to a symbol's index group and offset, then
    /// copies bytes at that offset of the port's area, with values turned into bytes by their .NET
    /// type. Handles count up from 1 in each client and are unknown to other clients. Unlike the
    /// library, which talks to an AMS router, Connect only attaches this client to in-process
    /// memory.
    /// </summary>
    public class TcAdsClient
    {
        private const int AreaSize = 0x10000;
        private const long HandleByName = 0xF003;

        private static readonly Dictionary<string, TcAdsSymbol> symbols = LoadSymbols();
        private static readonly Dictionary<int, Dictionary<long, byte[]>> memoryByPort = new Dictionary<int, Dictionary<long, byte[]>>();

        private readonly Dictionary<int, TcAdsSymbol> handles = new Dictionary<int, TcAdsSymbol>();
        private Dictionary<long, byte[]> memory;
        private int nextHandle = 1;

        public void Connect(int port)
        {
            lock (memoryByPort)
            {
                if (!memoryByPort.TryGetValue(port, out memory))
                    memoryByPort[port] = memory = new Dictionary<long, byte[]>();
            }
        }

        public void Close()
        {
            memory = null;
            handles.Clear();
        }

        public int CreateVariableHandle(string variableName)
        {
            // An unknown name throws ArgumentException here, where the library raises an
            // AdsErrorException from the device.
            handles[nextHandle] = FindSymbol(variableName);
            return nextHandle++;
        }

        public void DeleteVariableHandle(int variableHandle)
        {
            FindHandle(variableHandle);
            handles.Remove(variableHandle);
        }

        public ITcAdsSymbol ReadSymbolInfo(string name)
        {
            return FindSymbol(name);
        }

        public void WriteAny(int variableHandle, object value)
        {
            WriteAny(variableHandle, value, null);
        }

        public void WriteAny(int variableHandle, object value, int[] args)
        {
            TcAdsSymbol symbol = FindHandle(variableHandle);
            Write(symbol.IndexGroup, symbol.IndexOffset, Marshal(value, args));
        }

        /// <summary>
        /// reloadSymbolInfo is ignored here, while the library reloads the symbol information
        /// before writing when it is true.
        /// </summary>
        public void WriteSymbol(string name, object value, bool reloadSymbolInfo)
        {
            TcAdsSymbol symbol = FindSymbol(name);
            int[] args = value is string ? new int[] { symbol.Size - 1 } : null;
            Write(symbol.IndexGroup, symbol.IndexOffset, Marshal(value, args));
        }

        public void Read(int variableHandle, AdsStream dataStream)
        {
            TcAdsSymbol symbol = FindHandle(variableHandle);
            Read(symbol.IndexGroup, symbol.IndexOffset, dataStream);
        }

        public void Read(long indexGroup, long indexOffset, AdsStream dataStream)
        {
            byte[] area = Area(indexGroup);
            dataStream.Position = 0;
            lock (area)
                dataStream.Write(area, (int)indexOffset, (int)dataStream.Length);
        }

        public void ReadWrite(long indexGroup, long indexOffset, AdsStream rdDataStream, AdsStream wrDataStream)
        {
            // Only the handle-by-name group is served; the library passes any index group on to
            // the device.
            if (indexGroup != HandleByName)
                throw new NotSupportedException(string.Format("ReadWrite: index group 0x{0:X} is not supported", indexGroup));

            string name = Encoding.ASCII.GetString(wrDataStream.ToArray()).Split('\0')[0];
            rdDataStream.Position = 0;
            rdDataStream.Write(BitConverter.GetBytes(CreateVariableHandle(name)), 0, 4);
        }

        private void Write(long indexGroup, long indexOffset, byte[] data)
        {
            byte[] area = Area(indexGroup);
            lock (area)
                Array.Copy(data, 0, area, indexOffset, data.Length);
        }

        private byte[] Area(long indexGroup)
        {
            CheckConnected();
            lock (memory)
            {
                byte[] area;
                if (!memory.TryGetValue(indexGroup, out area))
                    memory[indexGroup] = area = new byte[AreaSize];
                return area;
            }
        }

        private void CheckConnected()
        {
            if (memory == null)
                throw new InvalidOperationException("Not connected");
        }

        private TcAdsSymbol FindSymbol(string name)
        {
            TcAdsSymbol symbol;
            CheckConnected();
            if (!symbols.TryGetValue(name, out symbol))
                throw new ArgumentException(string.Format("Symbol not found: {0}", name));
            return symbol;
        }

        private TcAdsSymbol FindHandle(int variableHandle)
        {
            TcAdsSymbol symbol;
            if (!handles.TryGetValue(variableHandle, out symbol))
                throw new ArgumentException(string.Format("Invalid variable handle: {0}", variableHandle));
            return symbol;
        }

        // Little-endian by the value's .NET type; a string is ASCII with a closing zero, args[0] being
        // its length in characters.
        private static byte[] Marshal(object value, int[] args)
        {
            switch (value)
            {
                case bool v: return new byte[] { (byte)(v ? 1 : 0) };
                case byte v: return new byte[] { v };
                case sbyte v: return new byte[] { (byte)v };
                case short v: return BitConverter.GetBytes(v);
                case ushort v: return BitConverter.GetBytes(v);
                case int v: return BitConverter.GetBytes(v);
                case uint v: return BitConverter.GetBytes(v);
                case long v: return BitConverter.GetBytes(v);
                case ulong v: return BitConverter.GetBytes(v);
                case float v: return BitConverter.GetBytes(v);
                case double v: return BitConverter.GetBytes(v);
                case string v:
                    {
                        int length = args != null && args.Length > 0 ? args[0] : v.Length;
                        byte[] data = new byte[length + 1];
                        Encoding.ASCII.GetBytes(v, 0, Math.Min(length, v.Length), data, 0);
                        return data;
                    }
                case Array v: return v.Cast<object>().SelectMany(e => Marshal(e, args)).ToArray();
                default:
                    throw new ArgumentException(string.Format("Type {0} is not supported", value == null ? "null" : value.GetType().ToString()));
            }
        }

        private static Dictionary<string, TcAdsSymbol> LoadSymbols()
        {
            var table = new Dictionary<string, TcAdsSymbol>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "PlcSymbols.txt")))
            {
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;

                string[] fields = line.Split(new char[] { ';' }, 6);
                table[fields[0]] = new TcAdsSymbol
                {
                    Name = fields[0],
                    DataType = new AdsDataType { DataTypeId = (AdsDatatypeId)int.Parse(fields[1]) },
                    IndexGroup = long.Parse(fields[2]),
                    IndexOffset = long.Parse(fields[3]),
                    Size = int.Parse(fields[4]),
                    Comment = fields[5]
                };
            }
            return table;
        }
    }
}
