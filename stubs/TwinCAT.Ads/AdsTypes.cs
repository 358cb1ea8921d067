// Stand-in for Beckhoff's TwinCAT.Ads and the PLC runtime behind it: the stream, symbol and type id
// that the server uses.
using System.IO;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Declares the ADS type ids, a memory-backed byte stream and settable symbol records that the
    /// simulated client fills from its symbol text file.
    /// </summary>
    public enum AdsDatatypeId
    {
        ADST_VOID = 0,
        ADST_INT16 = 2,
        ADST_INT32 = 3,
        ADST_REAL32 = 4,
        ADST_REAL64 = 5,
        ADST_INT8 = 16,
        ADST_UINT8 = 17,
        ADST_UINT16 = 18,
        ADST_UINT32 = 19,
        ADST_INT64 = 20,
        ADST_UINT64 = 21,
        ADST_STRING = 30,
        ADST_WSTRING = 31,
        ADST_BIT = 33,
    }

    public class AdsStream : MemoryStream
    {
        public AdsStream(int length) : base(new byte[length])
        {
        }

        public AdsStream(byte[] data) : base(data)
        {
        }
    }

    public interface ITcAdsSymbol
    {
        string Comment { get; }
        long IndexGroup { get; }
        long IndexOffset { get; }
        string Name { get; }
        int Size { get; }
    }

    public class AdsDataType
    {
        public AdsDatatypeId DataTypeId { get; set; }
    }

    public class TcAdsSymbol : ITcAdsSymbol
    {
        public string Comment { get; set; }
        public long IndexGroup { get; set; }
        public long IndexOffset { get; set; }
        public string Name { get; set; }
        public int Size { get; set; }
        public AdsDataType DataType { get; set; }
    }
}
