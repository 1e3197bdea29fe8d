using DRALAVAN.Lib.Captcha.Util;
using Xunit;

namespace DRALAVAN.Lib.Captcha.Tests
{
    public class MsgCaptchaHelperTests
    {
        [Fact]
        public void RandomNumberHasLengthDigits()
        {
            var code = MsgCaptchaHelper.CreateRandomNumber(6);
            Assert.Equal(6, code.Length);
            Assert.All(code, c => Assert.True(char.IsDigit(c)));
        }
    }
}
