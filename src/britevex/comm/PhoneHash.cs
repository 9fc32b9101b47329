using System.Text;
using System.Security.Cryptography;

namespace britevex.comm
{
	public partial class Phone
	{
		// Lowercase hex MD5 of the UTF-8 text: the form the server keeps passwords in.
		public static string md5(string text)
		{
			byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(text));
			StringBuilder sb = new StringBuilder();
			foreach (byte b in hash)
				sb.Append(b.ToString("x2"));
			return sb.ToString();
		}
	}
}
