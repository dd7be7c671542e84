/*
 * Renders a fake identity card as PNG bytes with System.Drawing: a title, the family name and two
 * machine-readable lines built from the arguments, so a test knows exactly what text the image
 * carries.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace Kiosk.Tests
{
    /// <summary>
    /// Draws an identity card whose two machine-readable lines carry the given data.
    /// </summary>
    public static class CardImage
    {
        public static byte[] Make(string family, string given, string cnp, string series, string number)
        {
            // PadRight only lengthens: family "POPESCU" and given "ANA MARIA" give the
            // 23-character "IDROUPOPESCU<<ANA<MARIA" plus 13 "<", but a line already longer than
            // 36 characters stays as it is.
            var nameLine = ("IDROU" + family + "<<" + given.Replace(' ', '<')).PadRight(36, '<');
            // cnp needs at least 13 characters, or Substring throws; series and number go in
            // unpadded.
            var numberLine = series + number + "<8ROU" + cnp.Substring(1, 6) + "8M31010151" + cnp.Substring(7, 6) + "4";
            using var bitmap = new Bitmap(1600, 480);
            using var graphics = Graphics.FromImage(bitmap);
            graphics.Clear(Color.White);
            using var text = new Font("DejaVu Sans", 32, GraphicsUnit.Pixel);
            using var mrz = new Font("DejaVu Serif", 44, GraphicsUnit.Pixel);
            graphics.DrawString("ROMANIA  CARTE DE IDENTITATE", text, Brushes.Black, 40, 30);
            graphics.DrawString($"Nume/Last name: {family}", text, Brushes.Black, 40, 110);
            graphics.DrawString(nameLine, mrz, Brushes.Black, 40, 220);
            graphics.DrawString(numberLine, mrz, Brushes.Black, 40, 308);
            using var png = new MemoryStream();
            bitmap.Save(png, ImageFormat.Png);
            return png.ToArray();
        }
    }
}
