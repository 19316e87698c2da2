// Stand-in for the maker's NorviviaSM library (MD5 helper used by NorviviaDocument.CheckRepeat).
using System.Security.Cryptography;
using System.Text;

namespace NorviviaSM
{
    public static class MD5Helper
    {
        public static string GetMd5(string strText)
        {
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(strText)))
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }
}
