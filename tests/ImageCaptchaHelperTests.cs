/*
 * Checks ImageCaptchaHelper through its results: the decoded PNG sizes, the echoed code and key,
 * the mask lists, and the length and alphabet of generated codes.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using DRALAVAN.Lib.Captcha.Model;
using DRALAVAN.Lib.Captcha.Util;
using Xunit;

namespace DRALAVAN.Lib.Captcha.Tests
{
    public class ImageCaptchaHelperTests
    {
        /// <summary>
        /// Parses the PNG bytes so the tests can read the image's real width and height.
        /// </summary>
        private static Image Decode(byte[] png)
        {
            return Image.FromStream(new MemoryStream(png));
        }

        [Fact]
        public void PlainCaptchaIsPngOfGivenSize()
        {
            var logger = ImageCaptchaHelper.CreateLogger<ImageCaptchaHelperTests>();
            var result = ImageCaptchaHelper.GenerateCaptcha(120, 40, "A7KX", "k", logger);

            using (var img = Decode(result.CaptchaByteData))
            {
                Assert.Equal(120, img.Width);
                Assert.Equal(40, img.Height);
            }
            Assert.Equal("A7KX", result.CaptchaCode);
            Assert.Equal("k", result.CaptchaKeySurfix);
            Assert.Equal(CaptchaTypes.GeneralImg, result.CaptchaType);
            // A plain captcha returns an empty mask list rather than null, since Assert.Empty
            // fails on null.
            Assert.Empty(result.Mask);
        }

        [Fact]
        public void ClickCaptchaReturnsOneMaskPerCodeCharacter()
        {
            var logger = ImageCaptchaHelper.CreateLogger<ImageCaptchaHelperTests>();
            var result = ImageCaptchaHelper.GenerateCaptcha(240, 80, "AB", "k", logger, true, 6);

            using (var img = Decode(result.CaptchaByteData))
            {
                Assert.Equal(240, img.Width);
                // A requested height of 80 gives 110, so the click image has 30 rows beyond the
                // given height, while the positions checked below stay inside 0 to 80.
                Assert.Equal(110, img.Height);
            }
            Assert.Equal(CaptchaTypes.ImgMask, result.CaptchaType);
            var masks = result.Mask.OrderBy(m => m.Index).ToList();
            // Each character of the code gets one mask, and its Index is that character's position
            // in the code.
            Assert.Equal(new[] { 0, 1 }, masks.Select(m => m.Index));
            Assert.Equal(new[] { "A", "B" }, masks.Select(m => m.Character));
            // The two masks must show different DisplayCharacter values.
            Assert.NotEqual(masks[0].DisplayCharacter, masks[1].DisplayCharacter);
            Assert.All(masks, m => Assert.InRange(m.PosX, 0, 240));
            Assert.All(masks, m => Assert.InRange(m.PosY, 0, 80));
        }

        [Fact]
        public void CaptchaCodeTakesLengthAndCandidates()
        {
            var code = ImageCaptchaHelper.GenerateCaptchaCode();
            Assert.Equal(4, code.Length);
            // By default a code has four characters, all drawn from this alphabet.
            Assert.All(code, c => Assert.Contains(c, "2346789ABCDEFGHJKLMNPRTUVWXYZ"));

            var unique = ImageCaptchaHelper.GenerateCaptchaCode("ABCDEFGH", 7, true);
            // With uniqueness on, drawing 7 from 8 candidates gives 7 distinct characters.
            Assert.Equal(7, unique.Distinct().Count());

            // Forty draws from two candidates make a code without 'B' vanishingly unlikely, so
            // this checks that the whole candidate string is used.
            Assert.Contains('B', ImageCaptchaHelper.GenerateCaptchaCode("AB", 40));
        }
    }
}
