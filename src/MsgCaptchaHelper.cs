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
                // The upper bound is exclusive, so the digits range from 0 to 8.
                sb.Append(RandomNumberGenerator.GetInt32(0, 9));
            }
            return sb.ToString();
        }
    }
}
