/*
 * Describes one click target; the tests expect its position within the requested width and height,
 * and a different DisplayCharacter for each target.
 */
namespace DRALAVAN.Lib.Captcha.Model
{
    public class CharacterMask
    {
        public string Character { get; set; }
        public string DisplayCharacter { get; set; }
        public int Index { get; set; }
        public float PosX { get; set; }
        public float PosY { get; set; }
        public int Threshold { get; set; }
    }
}
