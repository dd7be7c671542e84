/*
 * Reads identity card data from a base64 image using a Tesseract engine with English training
 * data. The image is decoded to a Bitmap, converted to a Tesseract Pix and recognized. Every text
 * line that is exactly 36 characters long after removing spaces and newlines is collected. The
 * last two such lines are parsed into names, a card series, a card number, and an identity number
 * rebuilt by trying each leading digit against isCNPValid. Diagnostic text goes out through
 * LogMessageEvent, and failures surface as SoftwareOperationException.
 */
using MelriNo.Controllers;
using HardwareAccess.Domain;
using HardwareAccess.Exceptions;
using System.Drawing;
using Tesseract;

namespace MelriNo.Services
{
    public class IdentityCardOcrService : IDisposable
    {
        /// <summary>
        /// Created once in the constructor and reused for every image; Dispose releases it.
        /// </summary>
        private TesseractEngine engine;

        public event EventHandler<string> LogMessageEvent;

        public IdentityCardOcrService(ApplicationPaths applicationPaths)
        {
            string dataPath;

            // The configured directory wins; otherwise a tessdata folder relative to the working
            // directory is used, and with neither the service cannot be built.
            if (Directory.Exists(applicationPaths.OcrTrainingData))
                dataPath = applicationPaths.OcrTrainingData;
            else if (Directory.Exists("tessdata"))
                dataPath = "tessdata";
            else
                throw new SoftwareOperationException("Could not find OCR training data.");
            
            engine = new TesseractEngine(dataPath, "eng", EngineMode.Default);
        }

        public IdentityCardData RunOcrOnBase64Image(string base64Image)
        {
            try
            {
                byte[] imageBytes = Convert.FromBase64String(base64Image);

                List<string> lines = new List<string>();
                using (var ms = new MemoryStream(imageBytes))
                {
                    using Bitmap bmp = new Bitmap(ms);

                    // Raised here with the image size and later with the two chosen lines; nothing
                    // happens when there is no subscriber.
                    LogMessageEvent?.Invoke(this, "ImageSize: " + bmp.Size.ToString());

                    using Pix pix = BitmapToTesseractPix(bmp);

                    using (var page = engine.Process(pix))
                    {
                        var text = page.GetText();

                        using (var iter = page.GetIterator())
                        {
                            // Walks blocks, then paragraphs, then text lines. Each inner Next
                            // returns false at the end of its enclosing element, so the outer loop
                            // moves on to the next paragraph or block.
                            iter.Begin();
                            do
                            {
                                do
                                {
                                    do
                                    {
                                        var wordText = iter.GetText(PageIteratorLevel.TextLine);
                                        wordText = wordText.Replace(" ", "");
                                        wordText = wordText.Replace("\n", "");
                                        // Kept in page order, so the last two entries are the last
                                        // qualifying lines on the page.
                                        if (wordText.Length == 36)
                                            lines.Add(wordText);
                                    } while (iter.Next(PageIteratorLevel.Para, PageIteratorLevel.TextLine));
                                } while (iter.Next(PageIteratorLevel.Block, PageIteratorLevel.Para));
                            } while (iter.Next(PageIteratorLevel.Block));
                        }
                    }
                }

                // Fewer than two candidate lines means the card is unreadable. With more than two,
                // only the last two are used, and the second-to-last is the name line.
                if (lines.Count >= 2)
                {
                    LogMessageEvent?.Invoke(this, $"MRZ Data: {lines[lines.Count - 2]} {lines[lines.Count - 1]}");
                    return parseText(lines[lines.Count - 2], lines[lines.Count - 1]);
                }

                throw new SoftwareOperationException("Could not read Identity Card information.");
            }
            catch (SoftwareOperationException)
            {
                throw;
            }
            catch
            {
                throw new SoftwareOperationException("Could not read Identity Card information.");
            }
        }

        private Pix BitmapToTesseractPix(Bitmap bmp)
        {
            var converter = new ImageConverter();

            // ImageConverter encodes the bitmap to an image byte array, which Pix.LoadFromMemory
            // decodes again.
            var bytes = (byte[])converter.ConvertTo(bmp, typeof(byte[]));

            return Pix.LoadFromMemory(bytes);
        }

        private IdentityCardData parseText(string nameLine, string cnpLine)
        {
            IdentityCardData data = new IdentityCardData();

            // Consecutive '<' characters produce empty pieces, which are skipped below. For
            // example, "ABCDEFGH<<IJK<LM" gives family name "FGH" and other names "IJK LM".
            var string_pieces = nameLine.Split(new char[] { '<' });

            if (string_pieces.Length >= 2) {
                for (int i = 0; i < string_pieces.Length; i++)
                {
                    // First piece contains the family name...
                    if (i == 0)
                    {
                        string first_string = string_pieces[i];
                        // Drops the first five characters, and FamilyName is set only if something
                        // remains. A first piece shorter than five characters throws, and
                        // RunOcrOnBase64Image turns that into a SoftwareOperationException.
                        first_string = first_string.Substring(5);
                        if (!string.IsNullOrEmpty(first_string)) data.FamilyName = first_string;
                    }
                    else
                    {
                        // The other pieces contain the other names (skip empty strings)
                        if (!string.IsNullOrEmpty(string_pieces[i])) data.OtherNames += string_pieces[i] + " ";
                    }
                }

                data.OtherNames = data.OtherNames.TrimEnd();
            }

            data.IsNameValid = isNameValid(data.FamilyName, data.OtherNames);

            // Takes two six-character runs at fixed positions 13 and 29 of the 36-character line.
            // If either contains a non-numeric character, parsing stops and leaves the identity
            // number, card series and card number unset.
            var cnpPiece1 = cnpLine.Substring(13, 6);
            var cnpPiece2 = cnpLine.Substring(29, 6);

            for (int j = 0; j < cnpPiece1.Length; j++)
                if (!char.IsNumber(cnpPiece1[j])) return data;

            for (int j = 0; j < cnpPiece2.Length; j++)
                if (!char.IsNumber(cnpPiece2[j])) return data;

            // CNP First character can be 1-9
            for (int k = 1; k < 10; k++)
            {
                // Each candidate is the digit followed by the 12 digits from the line. The first
                // leading digit from 1 to 9 that passes the checksum and year rules is kept.
                var CNP = k.ToString() + cnpPiece1 + cnpPiece2;
                if (isCNPValid(CNP))
                {
                    data.IdentityNumber = CNP;
                    break;
                }
            }
            
            // Set from the same check, so it is true whenever the loop stored a candidate.
            data.IsIdentityNumberValid = isCNPValid(data.IdentityNumber);
            // The series is the first two characters of the line, and the number is the next six.
            data.CardSeries = cnpLine.Substring(0, 2);
            data.CardNumber = cnpLine.Substring(2, 6);

            return data;
        }

        public static bool isCNPValid(string p_cnp)
        {
            if (string.IsNullOrEmpty(p_cnp)) return false;

            int i = 0; int year = 0;
            int hashResult = 0;
            int[] cnpDigits = new int[13];
            // Weights for the first 12 digits; the 13th digit is the check digit.
            int[] hashTable = new int[12] { 2, 7, 9, 1, 4, 6, 3, 5, 8, 2, 7, 9 };

            if (p_cnp.Length != 13)
            {
                // CNP must have 13 digits
                return false;
            }

            // Parse digits and compute the control sum
            for (i = 0; i < 13; i++)
            {
                cnpDigits[i] = 0;
                // A non-digit character fails TryParse and counts as 0.
                int.TryParse(p_cnp[i].ToString(), out cnpDigits[i]);
                if (i < 12)
                    hashResult += cnpDigits[i] * hashTable[i];
            }

            // The weighted sum modulo 11, with a remainder of 10 mapped to 1, must equal the last
            // digit. For example, a weighted sum of 230 leaves 230 mod 11 = 10, so the expected
            // check digit is 1.
            hashResult %= 11;
            if (hashResult == 10)
            {
                hashResult = 1;
            }

            // The second and third digits give the year within the century chosen by the first
            // digit: 1 or 2 add 1900, 3 or 4 add 1800, 5 or 6 add 2000. A first digit of 1 with
            // year digits 85 gives 1985.
            year = (cnpDigits[1] * 10) + cnpDigits[2];
            switch (cnpDigits[0])
            {
                case 1:
                case 2:
                    {
                        year += 1900;
                        break;
                    }
                case 3:
                case 4:
                    {
                        year += 1800;
                        break;
                    }
                case 5:
                case 6:
                    {
                        year += 2000;
                        break;
                    }
                case 7:
                case 8:
                case 9:
                    {
                        year += 2000;
                        // For 7 to 9 the year starts in the 2000s and drops back one century when
                        // it is later than the current year minus 14. Year digits 95 give 2095,
                        // which becomes 1995.
                        if (year > (DateTime.Now.Year - 14))
                        {
                            year -= 100;
                        }
                        break;
                    }
                // A first digit of 0, or a non-digit read as 0, is rejected.
                default:
                    {
                        return false;
                    }
            }
            if (year < 1800 || year > 2099)
            {
                // CNP Year given is not plausible
                return false;
            }


            return (cnpDigits[12] == hashResult);
        }

        public static bool isNameValid(string familyName, string otherName)
        {
            // Valid when at least one of the two name parts is non-empty.
            if (string.IsNullOrEmpty(familyName) && string.IsNullOrEmpty(otherName)) return false;
            return true;
        }

        public void Dispose()
        {
            engine.Dispose();
        }
    }
}
