using System.Data;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Torvoza.Kingshop.Api.TaoBao
{
    // Replies of the RDS service come GZip-compressed: JSON text, or a DataSet as XML with its schema.
    public static class ZipService
    {
        public static string Decompress2String(byte[] bytes)
        {
            return Encoding.UTF8.GetString(Decompress(bytes));
        }

        public static DataSet Decompress2DataSet(byte[] bytes)
        {
            DataSet ds = new DataSet();
            using (MemoryStream stream = new MemoryStream(Decompress(bytes)))
            {
                ds.ReadXml(stream, XmlReadMode.ReadSchema);
            }
            return ds;
        }

        private static byte[] Decompress(byte[] bytes)
        {
            using (GZipStream zip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress))
            using (MemoryStream result = new MemoryStream())
            {
                zip.CopyTo(result);
                return result.ToArray();
            }
        }
    }
}
