/*
 * Builds strings of random decimal digits, each drawn independently from the cryptographic
 * generator; length zero or below gives an empty string.
 */
using System.Security.Cryptography;
using System.Text;

namespace DRALAVAN.Lib.Captcha.Util
{
    public static class MsgCaptchaHelper
    {
        public static string CreateRandomNumber(int length)
        {
            StringBuilder sb = new StringBuilder();
            for (var i = 0; i < length; i++)
            {
                sb.Append(RandomNumberGenerator.GetInt32(0, 10));
            }
            return sb.ToString();
        }
    }
}
