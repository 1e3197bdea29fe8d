/*
 * Demonstrates the library: one random code feeds both a plain captcha and a click-style captcha,
 * each saved as a PNG in the folder given as the first argument or in the current folder, then the
 * code, the click targets and a six-digit SMS code are printed.
 */
using System;
using System.IO;
using System.Linq;
using DRALAVAN.Lib.Captcha.Util;

namespace DRALAVAN.Lib.Captcha.Example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var folder = args.Length > 0 ? args[0] : ".";
            var code = ImageCaptchaHelper.GenerateCaptchaCode();
            var logger = ImageCaptchaHelper.CreateLogger<Program>();

            var plain = ImageCaptchaHelper.GenerateCaptcha(120, 40, code, "demo", logger);
            File.WriteAllBytes(Path.Combine(folder, "captcha.png"), plain.CaptchaByteData);
            Console.WriteLine("code: " + plain.CaptchaCode);

            var click = ImageCaptchaHelper.GenerateCaptcha(240, 80, code, "demo", logger, true, 6, 3);
            File.WriteAllBytes(Path.Combine(folder, "captcha-click.png"), click.CaptchaByteData);
            // Sorted by Index, which the tests tie to each character's position in the code.
            foreach (var m in click.Mask.OrderBy(m => m.Index))
            {
                Console.WriteLine($"click {m.Index}: {m.DisplayCharacter} (for {m.Character}) at ({m.PosX}, {m.PosY}) within {m.Threshold}");
            }

            Console.WriteLine("sms: " + MsgCaptchaHelper.CreateRandomNumber(6));
        }
    }
}
