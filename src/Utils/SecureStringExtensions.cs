/*
 * Lets a SecureString call CryptoUtil.ToNormalString as an extension method.
 */
using System.Security;

namespace SydeRio.Utils
{
    internal static class SecureStringExtensions
    {
        public static string ToNormalString(this SecureString input)
        {
            return CryptoUtil.ToNormalString(input);
        }
    }
}
