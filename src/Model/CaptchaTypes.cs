/*
 * Distinguishes plain image captchas from click captchas that come with character masks.
 */
namespace DRALAVAN.Lib.Captcha.Model
{
    public enum CaptchaTypes
    {
        GeneralImg,
        ImgMask
    }
}
