/*
 * Checks the length and digit range of CreateRandomNumber's output.
 */
using DRALAVAN.Lib.Captcha.Util;
using Xunit;

namespace DRALAVAN.Lib.Captcha.Tests
{
    public class MsgCaptchaHelperTests
    {
        [Fact]
        public void RandomNumberHasLengthDigits()
        {
            var code = MsgCaptchaHelper.CreateRandomNumber(200);
            Assert.Equal(200, code.Length);
            Assert.All(code, c => Assert.True(char.IsDigit(c)));
            // With 200 digits, a missing '9' is practically impossible, so this checks that the
            // full digit range is drawn.
            Assert.Contains('9', code);
        }
    }
}
