// 替身：.NET Framework 的 System.Web 有 MachineKeySection.ByteArrayToHexString，Mono 的 System.Web 没有；
// MyMd5 通过反射调用它，把哈希值转成大写十六进制字符串。仅在非 Windows 上编译进本库。
using System.Text;

namespace System.Web.Configuration
{
    internal class MachineKeySection
    {
        internal static string ByteArrayToHexString(byte[] buf, int startIndex)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = startIndex; i < buf.Length; i++)
            {
                sb.Append(buf[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
