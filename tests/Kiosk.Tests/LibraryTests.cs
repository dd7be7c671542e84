/*
 * Runs the OCR service against real training data, the CNP check directly, and the signature pad
 * service with no licence in its folder.
 */
using HardwareAccess.Domain;
using HardwareAccess.Exceptions;
using HardwareAccess.Services;
using MelriNo.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Kiosk.Tests
{
    /// <summary>
    /// The jobs that rest on the OCR and signature pad libraries.
    /// </summary>
    public class LibraryTests
    {
        /// <summary>
        /// This training data folder must exist on the machine running the tests; without training
        /// data, the OCR service constructor throws.
        /// </summary>
        private const string TrainingData = "/usr/share/tesseract-ocr/5/tessdata";

        [Fact]
        public void Ocr_ReadsTheCardsMachineLines()
        {
            using var ocr = new IdentityCardOcrService(new ApplicationPaths(Repo.NewFolder()) { OcrTrainingData = TrainingData });
            // The card's name, number, series and card number fields are expected to come back
            // exactly as they were put into the image, and the number must also pass the CNP
            // check.
            var card = ocr.RunOcrOnBase64Image(Convert.ToBase64String(CardImage.Make("POPESCU", "ION ANDREI", "1850312123457", "RX", "123456")));
            Assert.Equal("POPESCU", card.FamilyName);
            Assert.Equal("ION ANDREI", card.OtherNames);
            Assert.Equal("1850312123457", card.IdentityNumber);
            Assert.True(card.IsIdentityNumberValid);
            Assert.Equal("RX", card.CardSeries);
            Assert.Equal("123456", card.CardNumber);

            // An image without card text must raise "Could not read Identity Card information."
            // rather than return an empty card.
            var blank = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Repo.Root, "MelviTec", "Content", "JaneDoeSignature.png")));
            var unread = Assert.Throws<SoftwareOperationException>(() => ocr.RunOcrOnBase64Image(blank));
            Assert.Equal("Could not read Identity Card information.", unread.Message);

            // Without OcrTrainingData set on ApplicationPaths, the constructor fails straight
            // away.
            var missing = Assert.Throws<SoftwareOperationException>(() => new IdentityCardOcrService(new ApplicationPaths(Repo.NewFolder())));
            Assert.Equal("Could not find OCR training data.", missing.Message);
        }

        [Fact]
        public void Cnp_ChecksLengthCenturyAndChecksum()
        {
            // A valid number. The next value differs only in its last digit and fails the
            // checksum; twelve digits fails on length; a leading 0 fails on the first digit; null
            // returns false instead of throwing.
            Assert.True(IdentityCardOcrService.isCNPValid("1850415123459"));
            Assert.False(IdentityCardOcrService.isCNPValid("1850415123458"));
            Assert.False(IdentityCardOcrService.isCNPValid("185041512345"));
            Assert.False(IdentityCardOcrService.isCNPValid("0850415123457"));
            Assert.False(IdentityCardOcrService.isCNPValid(null));
        }

        [Fact]
        public void SignaturePad_StaysIdleWithoutALicence()
        {
            // A fresh folder has no licence, so activating the screen must not leave the signature
            // script running.
            var pad = new SignaturePadService(new ApplicationPaths(Repo.NewFolder()), NullLogger<SignaturePadService>.Instance);
            pad.ActivatePadScreen();
            Assert.False(pad.SignatureScriptIsRunning);
        }
    }
}
