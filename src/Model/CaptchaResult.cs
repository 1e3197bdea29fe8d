/*
 * Holds one generated captcha; the tests expect CaptchaKeySurfix to echo the request's key and
 * Mask to be empty for plain images.
 */
using System;
using System.Collections.Generic;

namespace DRALAVAN.Lib.Captcha.Model
{
    public class CaptchaResult
    {
        public string CaptchaCode { get; set; }
        public string CaptchaKeySurfix { get; set; }
        public byte[] CaptchaByteData { get; set; }
        public DateTime Timestamp { get; set; }
        public List<CharacterMask> Mask { get; set; }
        public CaptchaTypes CaptchaType { get; set; }
    }
}
