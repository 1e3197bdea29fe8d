/*
 * Renders a captcha image as PNG bytes in one of two modes: plain text drawn from the given code,
 * or a click challenge where shuffled Chinese characters are scattered and the positions of those
 * standing for the code are returned. GenerateCaptcha owns the bitmap and its Graphics and passes
 * them by ref through each step in a fixed order: clear, draw characters, draw lines, apply the
 * wave distortion, then in click mode add the watermark grid and the prompt. The size settings, a
 * shared Random and the background colour travel with them. Code strings come from the
 * cryptographic generator, while layout jitter and colours use System.Random.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DRALAVAN.Lib.Captcha.Model;

namespace DRALAVAN.Lib.Captcha.Util
{
    #region 静态帮助类

    public static class ImageCaptchaHelper
    {
        /// <summary>
        /// Shared factory used by CreateLogger; it is created here without any providers added.
        /// </summary>
        public static ILoggerFactory LoggerFactory { get; } = new LoggerFactory();
        /// <summary>
        /// Default alphabet for GenerateCaptchaCode: digits and upper-case letters with 0, 1, 5, I,
        /// O, Q and S absent, 29 characters in all.
        /// </summary>
        private const string DEFAULT_CANDICATE_CHARACTERS = "2346789ABCDEFGHJKLMNPRTUVWXYZ";
        /// <summary>
        /// Pool from which click mode draws its distinct display characters, characterMaskLength of
        /// them per image.
        /// </summary>
        private const string DEFAULT_CHINESE_MASK = "天地玄黄宇宙洪荒日月盈昃辰宿列张寒来暑往秋收冬藏闰余成岁律吕调阳云腾致雨露结为霜金生丽水玉出昆冈剑号巨阙珠称夜光果珍李柰菜重芥姜海咸河淡鳞潜羽翔龙师火帝鸟官人皇始制文字乃服衣裳推位让国有虞陶唐吊民伐罪周发殷汤坐朝问道垂拱平章爱育黎首臣伏戎羌遐迩体率宾归王";

        /// <summary>
        /// Size inputs of one request; captchaCode is the answer and characterMaskLength the number
        /// of characters shown in click mode.
        /// </summary>
        private struct CaptchaSettings
        {
            public int width;
            public string captchaCode;
            public int height;
            public int characterMaskLength;
        }

        /// <summary>
        /// Bitmap and its Graphics, both created and disposed by GenerateCaptcha; drawing steps
        /// write through graph, while the wave step reads and writes baseMap's pixels directly.
        /// </summary>
        private struct CaptchaCanvas
        {
            public Bitmap baseMap;
            public Graphics graph;
        }

        /// <summary>
        /// Per-request randomness and background colour; lightColor is set once and reused by the
        /// watermark to derive its tint.
        /// </summary>
        private struct DrawingState
        {
            public Random rand;
            public Color lightColor;
        }


        /// <summary>
        /// Gives each character an equal horizontal slot by integer division, e.g. width 120 and 4
        /// characters gives 30 px; a count of zero throws DivideByZeroException.
        /// </summary>
        internal static int GetFontSize(int imageWidth, int captchCodeCount)
        {
            return imageWidth / captchCodeCount;
        }


        #region 随机颜色生成

        private static Color GetRandomColor(int alpha, ref DrawingState state) //255完全不透明 150半透明 0透明
        {
            // Channel caps keep text and lines dark against the light background: red and blue in
            // 0..159, green in 0..99.
            return Color.FromArgb(alpha, state.rand.Next(160), state.rand.Next(100), state.rand.Next(160));
        }

        private static Color GetRandomLightColor(ref DrawingState state)
        {
            var threahold = 180;
            var top = 255;
            // Each channel is a 0..254 draw folded by modulo 75 and raised by 180, so it lands in
            // 180..254; e.g. a draw of 200 gives 200 % 75 + 180 = 230.
            var r = state.rand.Next(top) % (top - threahold) + threahold;
            var g = state.rand.Next(top) % (top - threahold) + threahold;
            var b = state.rand.Next(top) % (top - threahold) + threahold;
            return Color.FromArgb(r, g, b);
        }

        #endregion



        #region 生成验证码

        /// <summary>
        /// Plain mode: draws each code character in its own slot in a random dark colour.
        /// </summary>
        private static void GenerteCaptchaTextSerif(int alpha, ref CaptchaSettings settings, ref CaptchaCanvas canvas, ref DrawingState state)
        {

            using var brush = new SolidBrush(Color.Black);
            var fontSize = GetFontSize(settings.width, settings.captchaCode.Length);

            using var font = new Font(FontFamily.GenericSerif, fontSize, FontStyle.Bold, GraphicsUnit.Pixel);

            for (var i = 0; i < settings.captchaCode.Length; i++)//依次向图片上写入字符
            {

                brush.Color = GetRandomColor(alpha, ref state);
                // Jitter shrinks as the code grows: font 30 with 4 characters gives 7, so Next(-7,
                // 7) / 2 shifts x by -3..3 px.
                var jitter = fontSize / settings.captchaCode.Length;

                float x = i * fontSize + state.rand.Next(-jitter, jitter) / 2;
                // Vertical room is the height minus two font sizes; when the image is shorter it
                // clamps to 0, and Next(0, 0) returns 0, pinning text to the top.
                var heigt = settings.height - fontSize * 2;
                if (heigt < 0)
                {
                    heigt = 0; ///是图片位置在中间
                }
                float y = state.rand.Next(0, heigt);

                canvas.graph.DrawString(settings.captchaCode[i].ToString(), font, brush, x, y);

            }
        }

        private static List<CharacterMask> GenerteChineseCaptchaText(ILogger logger, int alpha, ref CaptchaSettings settings, ref CaptchaCanvas canvas, ref DrawingState state)
        {


            // Uniqueness lets IndexOf below find the single position of each drawn character.
            var mask = GenerateCaptchaCode(DEFAULT_CHINESE_MASK, settings.characterMaskLength, true);
            logger.LogInformation("ori mask:" + mask);

            List<CharacterMask> masks = new List<CharacterMask>();
            var realMaskCount = settings.captchaCode.Length;
            var maxMaskCount = mask.Length;
            using var brush = new SolidBrush(Color.Black);
            // Slots are sized by the number of drawn characters, not the code length; e.g. width
            // 300 and 6 characters gives 50 px.
            var fontSize = GetFontSize(settings.width, settings.characterMaskLength);

            using var font = new Font(FontFamily.GenericSerif, fontSize, FontStyle.Bold, GraphicsUnit.Pixel);

            var shuffleRnd = new Random();
            // The shuffle sets only the left-to-right drawing order; what each character stands
            // for still comes from its index in mask.
            var shuffledMask = new String(mask.ToCharArray().OrderBy(c => shuffleRnd.Next()).ToArray());



            logger.LogInformation("shuffled:" + shuffledMask);
            for (var i = 0; i < maxMaskCount; i++)//依次向图片上写入字符
            {

                brush.Color = GetRandomColor(alpha, ref state);
                var jitter = fontSize / settings.captchaCode.Length;

                float x = i * fontSize + state.rand.Next(-jitter, jitter) / 2;
                var heigt = settings.height - fontSize * 2;
                if (heigt < 0)
                {
                    heigt = 0; ///是图片位置在中间
                }
                float y = state.rand.Next(0, heigt);
                var currentChar = shuffledMask[i];

                var n = mask.IndexOf(currentChar);
                if (masks.Count < realMaskCount && n >= 0 && n < realMaskCount)
                {
                    var ch = settings.captchaCode[n];

                    // Centre is the slot's top-left plus half a font size, radius half a font
                    // size; e.g. x 103, y 12, font 50 gives (128, 37) with radius 25. These are
                    // taken before the wave effect moves pixels.
                    var cm = new CharacterMask()
                    {
                        Character = ch.ToString(),
                        DisplayCharacter = currentChar.ToString(),
                        Index = n,
                        PosX = x + fontSize / 2,
                        PosY = y + fontSize / 2,
                        Threshold = fontSize / 2,
                    };
                    masks.Add(cm);
                }

                canvas.graph.DrawString(currentChar.ToString(), font, brush, x, y);
            }

            return masks;
        }


        #endregion


        /// <summary>
        /// Tiles semi-transparent random characters over the character area in 25 px steps (20 px
        /// font plus 5 px gap); e.g. 300 x 100 gives 12 columns and 4 rows, leaving the prompt
        /// strip below untouched.
        /// </summary>
        private static void DrawWatermark(Color bgColor, ref CaptchaSettings settings, ref CaptchaCanvas canvas, ref DrawingState state)
        {
            Random rand = new Random();

            // lightColor channels lie in 180..254, so subtracting 60 stays within 120..194 and
            // never goes negative; alpha 128 lets the characters beneath show through.
            var r = state.lightColor.R - 60;
            var g = state.lightColor.G - 60;
            var b = state.lightColor.B - 60;


            var fontColor = Color.FromArgb(128, r, g, b);

            var randomMessyCharacters = "赵钱孙李周吴郑王冯陈褚卫蒋沈韩杨";


            using var brush = new SolidBrush(Color.DarkGray);
            var fontSize = 20;



            var stepH = fontSize + 5;

            var countH = settings.width / stepH;

            var countV = settings.height / stepH;

            using var font = new Font(FontFamily.GenericMonospace, fontSize, FontStyle.Bold, GraphicsUnit.Pixel);

            brush.Color = fontColor;


            for (var v = 0; v < countV; v++)
            {
                var startV = stepH * v;
                for (var h = 0; h < countH; h++)
                {
                    var character = randomMessyCharacters[rand.Next(randomMessyCharacters.Length)].ToString();


                    var startH = stepH * h;

                    canvas.graph.DrawString(character, font, brush, startH, startV);
                }
            }




        }

        /// <summary>
        /// Writes the prompt into the 30 px strip GenerateCaptcha adds below the character area;
        /// ordering by Index lists display characters in the order of the code characters they
        /// stand for.
        /// </summary>
        private static void DrawMask(List<CharacterMask> masks, ref CaptchaSettings settings, ref CaptchaCanvas canvas)
        {

            var sorted = masks.OrderBy(m => m.Index).Select(m => m.DisplayCharacter);
            var maskStr = "请依次点击:" + string.Join(",", sorted);

            var fontSize = 14;
            using var font = new Font("SimHei", fontSize, FontStyle.Bold, GraphicsUnit.Pixel);

            using var brush = new SolidBrush(Color.Black);
            canvas.graph.DrawString(maskStr, font, brush, 6, settings.height + 2);
        }

        #region 干扰线

        //绘制干扰线
        private static void DrawDisorderLine(ref CaptchaSettings settings, ref CaptchaCanvas canvas, ref DrawingState state, int count = 2)
        {
            // Lines are opaque dark colours, 2 px wide, with both ends anywhere in the character
            // area; the caller sets the count, 2 by default.
            using var brush = new SolidBrush(Color.Black);
            using var pen = new Pen(brush, 2);

            for (var i = 0; i < count; i++)
            {
                pen.Color = GetRandomColor(255, ref state);
                var beginP = new Point(state.rand.Next(0, settings.width), state.rand.Next(0, settings.height));
                var endP = new Point(state.rand.Next(0, settings.width), state.rand.Next(0, settings.height));
                canvas.graph.DrawLine(pen, beginP, endP);
            }
        }


        #endregion

        #region 波浪效果

        /// <summary>
        /// Warps the whole bitmap with two crossed sine waves of amplitude 6 and period 128 px
        /// (6.283 ≈ 2π): each output pixel (x, y) copies the source pixel offset by 6 sin(2πy/128)
        /// in x and 6 cos(2πx/128) in y.
        /// </summary>
        unsafe private static void GenerateEffectBitmap(ref CaptchaCanvas canvas)
        {
            //扭曲系数，影响最终的扭曲程度。可根据你喜好调整，值越大，扭曲效果越明显。
            short A = 6;

            //设定画图缓冲区域大小
            int W = canvas.baseMap.Width;
            int H = canvas.baseMap.Height;

            var positionMap = new Point[W, H];

            //改变色素矩阵

            for (var x = 0; x < W; x++)
            {
                for (var y = 0; y < H; y++)
                {
                    //两个方向的波浪叠加
                    var x0 = A * Math.Sin(6.283 * y / 128);//sin是控制梯度方向的，即向量方向
                    // E.g. at x 0, y 32 both offsets are 6, so the pixel comes from (6, 38).
                    var y0 = A * Math.Cos(6.283 * x / 128);

                    // Sources falling outside the bitmap map to column or row 0 instead of being
                    // skipped.
                    var x1 = x + x0;
                    var y1 = y + y0;
                    //设置扭动的位置

                    if (x1 > 0 && x1 < W)
                    {
                        positionMap[x, y].X = (int)x1;
                    }
                    else
                    {
                        positionMap[x, y].X = 0;
                    }

                    //设置扭动的位置，X,Y都要合理
                    if (y1 > 0 && y1 < H)
                    {
                        positionMap[x, y].Y = (int)y1;

                    }
                    else
                    {
                        positionMap[x, y].Y = 0;
                    }
                }
            }
            // The clone is the read-only source, so pixels already rewritten in baseMap never feed
            // later ones.
            var clonedBp = (Bitmap)canvas.baseMap.Clone();


            // Both buffers are locked as 24bpp with equal width, so each pixel is 3 bytes and one
            // stride serves source and target.
            var locked = canvas.baseMap.LockBits(new Rectangle(0, 0, canvas.baseMap.Width, canvas.baseMap.Height),
                ImageLockMode.ReadWrite,
                PixelFormat.Format24bppRgb);

            var clonedLocked = clonedBp.LockBits(new Rectangle(0, 0, clonedBp.Width, clonedBp.Height),
              ImageLockMode.ReadWrite,
              PixelFormat.Format24bppRgb);

            int linestep = locked.Stride;
            IntPtr ptr = locked.Scan0;
            IntPtr ptrClone = clonedLocked.Scan0;

            var p24Bpp = (byte*)ptr;
            var p24BppSource = (byte*)ptrClone;
            // Padding at each row end, skipped after every row; e.g. width 101 uses 303 bytes, and
            // a stride of 304 gives 1.
            int nOffset = locked.Stride - canvas.baseMap.Width * 3;

            for (int y = 0; y < H; ++y)
            {
                for (int x = 0; x < W; ++x)
                {
                    var x_offset = positionMap[x, y].X;
                    var y_offset = positionMap[x, y].Y;

                    if (y_offset >= 0 && y_offset < H && x_offset >= 0 &&
                        x_offset < W && (void*)ptrClone != null)
                    {
                        p24Bpp[0] = p24BppSource[y_offset * linestep + x_offset * 3];
                        p24Bpp[1] = p24BppSource[y_offset * linestep + x_offset * 3 + 1];
                        p24Bpp[2] = p24BppSource[y_offset * linestep + x_offset * 3 + 2];
                    }
                    p24Bpp += 3;
                }
                p24Bpp += nOffset;
            }


            // Unlocking writes the changed buffer back into baseMap before the clone is disposed.
            canvas.baseMap.UnlockBits(locked);
            clonedBp.UnlockBits(clonedLocked);

            clonedBp.Dispose();

        }


        #endregion

        #region 得到随机字符串


        /// <summary>
        /// 生成验证码
        /// </summary>
        /// <param name="candicateCharacters">待选字符，包括:数字、小写英文、大写英文。</param>
        /// <param name="length">长度，默认4</param>
        /// <param name="uniqueChars">是否包含唯一字符</param>
        /// <returns></returns>
        public static string GenerateCaptchaCode(string candicateCharacters = DEFAULT_CANDICATE_CHARACTERS, int length = 4, bool uniqueChars = false)
        {
            // If uniqueChars is set and length is above Length, the retry loop never ends.
            var max = candicateCharacters.Length;
            // Each position draws a fresh index; with uniqueChars the draw repeats while the
            // character already appears in the builder.
            StringBuilder sb = new StringBuilder();
            for (int x = 0; x < length; x++)
            {
                var idx = NextIndex(max);
                var c = candicateCharacters[idx];
                if (uniqueChars)
                {
                    while (sb.ToString().Contains(c))
                    {
                        idx = NextIndex(max);
                        c = candicateCharacters[idx];
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        private static int NextIndex(int max)
        {
            // Uniform index from the cryptographic generator; max 0 returns 0, so an empty
            // candidate string with length above 0 then throws IndexOutOfRangeException at the
            // lookup.
            return max > 0 ? RandomNumberGenerator.GetInt32(max) : 0;
        }

        #endregion




        #region 主要函数

        /// <summary>
        /// surfix is copied to the result unchanged; characterMaskLength applies only in click
        /// mode.
        /// </summary>
        public static CaptchaResult GenerateCaptcha(int width, int height, string captchaCode, string surfix, ILogger logger, bool useCharacterMask = false,
           int characterMaskLength = 6, int disorderLineCount = 2
            )
        {
            //头部初始化
            //底图背景
            CaptchaSettings settings = new CaptchaSettings()
            {
                width = width,
                captchaCode = captchaCode,
                height = height,
                characterMaskLength = characterMaskLength
            };
            // Click mode adds 30 px for the prompt; settings.height still bounds text, lines and
            // watermark.
            var imgHeight = useCharacterMask ? settings.height + 30 : settings.height;
            List<CharacterMask> masks = new List<CharacterMask>();
            CaptchaCanvas canvas = new CaptchaCanvas()
            {
                baseMap = new Bitmap(settings.width, imgHeight)
            };
            //初始化验证码
            //画图片的背景
            using (canvas.baseMap)
            using (canvas.graph = Graphics.FromImage(canvas.baseMap))
            {
                DrawingState state = new DrawingState();
                state.rand = new Random();
                // Kept in state because the watermark derives its tint from it.
                state.lightColor = GetRandomLightColor(ref state);
                canvas.graph.Clear(state.lightColor);
                if (useCharacterMask)
                {
                    masks = GenerteChineseCaptchaText(logger, 200, ref settings, ref canvas, ref state);
                }
                else
                {
                    GenerteCaptchaTextSerif(255, ref settings, ref canvas, ref state);
                }
                DrawDisorderLine(ref settings, ref canvas, ref state, disorderLineCount);
                // Runs after text and lines but before watermark and prompt, so only text and
                // lines are distorted.
                GenerateEffectBitmap(ref canvas);
                if (useCharacterMask)
                {
                    //干扰水印
                    DrawWatermark(state.lightColor, ref settings, ref canvas, ref state);
                    DrawMask(masks, ref settings, ref canvas);
                }

                MemoryStream ms = new MemoryStream();//保存为PNG的时候必须用，不然会后面一片红;
                canvas.baseMap.Save(ms, ImageFormat.Png);

                var result = new CaptchaResult();
                result.CaptchaCode = settings.captchaCode;
                result.CaptchaKeySurfix = surfix;
                result.CaptchaByteData = ms.ToArray();
                result.Timestamp = DateTime.UtcNow;
                // In plain mode this stays the empty list created above.
                result.Mask = masks;
                result.CaptchaType = useCharacterMask ? CaptchaTypes.ImgMask : CaptchaTypes.GeneralImg;
                return result;
            }

        }
        #endregion





        public static ILogger CreateLogger<T>()
        {
            // Loggers come from the shared factory above.
            return LoggerFactory.CreateLogger<T>();
        }

    }

    #endregion

}
