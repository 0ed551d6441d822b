// Stand-ins for the maker's two DataSet compressors (not available here); the report library uses
// both and they differ: DorvitecZip.ZIP gzips the DataSet's XML with its schema, while
// Torvoza.Core.ZipService deflates it (no gzip header), so the bytes of one can't be read by the other.
using System.Data;
using System.IO;
using System.IO.Compression;

namespace DorvitecZip
{
    public static class ZIP
    {
        public static byte[] CompressDS(DataSet ds)
        {
            MemoryStream ms = new MemoryStream();
            using (Stream zip = new GZipStream(ms, CompressionMode.Compress)) ds.WriteXml(zip, XmlWriteMode.WriteSchema);
            return ms.ToArray();
        }

        public static DataSet DecompressDS(byte[] data)
        {
            DataSet ds = new DataSet();
            using (Stream zip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress)) ds.ReadXml(zip, XmlReadMode.ReadSchema);
            return ds;
        }
    }
}

namespace Torvoza.Core
{
    public static class ZipService
    {
        public static byte[] CompressFromDataSet(DataSet ds)
        {
            MemoryStream ms = new MemoryStream();
            using (Stream zip = new DeflateStream(ms, CompressionMode.Compress)) ds.WriteXml(zip, XmlWriteMode.WriteSchema);
            return ms.ToArray();
        }

        public static DataSet Decompress2DataSet(byte[] data)
        {
            DataSet ds = new DataSet();
            using (Stream zip = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress)) ds.ReadXml(zip, XmlReadMode.ReadSchema);
            return ds;
        }
    }
}
