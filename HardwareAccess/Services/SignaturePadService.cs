/*
 * Drives a signature pad through the signature SDK's wizard control. It connects, then draws a
 * prompt, a signature box and Clear and OK buttons sized for the detected pad. On OK it saves the
 * captured signature as a PNG in ApplicationPaths.SignaturesDir and raises FinishSigningEvent with
 * the file's path. Button presses reach DisplayScreen_Handler through WizardCallback, whose
 * handler is set only while a screen is shown. TPad holds each pad's layout numbers and fonts.
 */
using System;
using System.Windows.Media.Imaging;
using Florentis;
using HardwareAccess.Domain;
using Microsoft.Extensions.Logging;

namespace HardwareAccess.Services
{
    public class FileEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the FilePath
        /// </summary>
        public string FilePath { get; set; }
    }
    
    public class SignaturePadService
    {
        private const string padFont = "Verdana";
        private readonly ILogger _logger;
        private readonly ApplicationPaths _applicationPaths;
        public event EventHandler<FileEventArgs> FinishSigningEvent;
        private WizCtl WizCtl;
        private SigCtl SigCtl;
        private WizardCallback WizCallback;
        private TPad _pad;
        /// <summary>
        /// True from a successful connection in ActivatePadScreen until CloseSignWizard runs; a
        /// failed connection leaves it unchanged.
        /// </summary>
        public bool SignatureScriptIsRunning { get; private set; }
        
        /// <summary>
        /// Creates SignaturesDir when missing so FinishSigning can write into it. Registers a
        /// callback with no handler, so pad events are ignored until a screen is displayed.
        /// </summary>
        public SignaturePadService(ApplicationPaths applicationPaths, ILogger<SignaturePadService> logger)
        {
            _applicationPaths = applicationPaths;
            _logger = logger;
            if (!System.IO.Directory.Exists(_applicationPaths.SignaturesDir)) System.IO.Directory.CreateDirectory(_applicationPaths.SignaturesDir);
                
            SigCtl = new SigCtl();
            WizCtl = new WizCtl();
            WizCtl.Licence = "<SIGNATURE_SDK_LICENCE>";
            WizCallback = new WizardCallback();
            WizCallback.EventHandler = null;
            WizCtl.SetEventHandler(WizCallback);
        }

        /// <summary>
        /// Picks a layout by the pad's reported width. For example, width 640 places the signature
        /// line at 300 and the who and why texts at 360 and 390. It uses fonts of 16, 22 and 32 and
        /// 110-wide buttons.
        /// </summary>
        public void ActivatePadScreen()
        {
            var padConnected = WizCtl.PadConnect();
            if (padConnected)
            {
                SignatureScriptIsRunning = true;
                _logger.LogDebug("_pad detected: " + WizCtl.PadWidth + " x " + WizCtl.PadHeight);

                switch (WizCtl.PadWidth)
                {
                    case 396:
                        _pad = new TPad("STU-300", 60, 200, 200, 8, 8, 16, 70);
                        break;
                    case 640:
                        _pad = new TPad("STU-500", 300, 360, 390, 16, 22, 32, 110);
                        break;
                    case 800:
                        _pad = new TPad("STU-520 or STU-530", 300, 360, 390, 16, 22, 32, 110);
                        break;
                    case 320:
                        _pad = new TPad("STU-430 or ePad", 100, 130, 150, 10, 12, 16, 110);
                        break;
                    // With an unknown width there is no layout to show, so the pad is blanked and
                    // disconnected again.
                    default:
                        _logger.LogDebug("No compatible device found");
                        CloseSignWizard();
                        return;
                }
                DisplayOnPad();
            }
            else
            {
                _logger.LogDebug("Unable to connect to tablet");
            }
        }

        /// <summary>
        /// Reset clears the previous layout. Font is then reassigned ahead of each group of
        /// objects: the prompt, the signature line, the signature box and labels, and the buttons.
        /// </summary>
        private void DisplayOnPad()
        {
            WizCtl.Reset();
            WizCtl.Font = _pad.TextFont;
            WizCtl.AddObject(ObjectType.ObjectText, "txt", "centre", "top", "Please sign below...", null);

            WizCtl.Font = _pad.SigLineFont;
            WizCtl.AddObject(ObjectType.ObjectText, "txt", "centre", _pad.signatureLineY, "X..............................", null);
            WizCtl.Font = _pad.TextFont;

            // The signature box is bound to SigCtl.Signature, which FinishSigning reads after OK.
            WizCtl.AddObject(ObjectType.ObjectSignature, "Sig", 0, 0, SigCtl.Signature, null);
            WizCtl.AddObject(ObjectType.ObjectText, "who", "right", _pad.whoY, " ", null);
            WizCtl.AddObject(ObjectType.ObjectText, "why", "right", _pad.whyY, " ", null);

            WizCtl.Font = _pad.ButtonFont;
            WizCtl.AddObject(ObjectType.ObjectButton, "Clear", "left", "bottom", "Clear", _pad.buttonWidth);
            WizCtl.AddObject(ObjectType.ObjectButton, "OK", "right", "bottom", "OK", _pad.buttonWidth);
            // The handler is attached only after all objects exist, just before Display.
            WizCallback.EventHandler = new WizardCallback.Handler(DisplayScreen_Handler);
            WizCtl.SetEventHandler(WizCallback);
            WizCtl.Display();
        }

        /// <summary>
        /// Dispatches on the id given to AddObject; Clear is matched only so that it is not logged
        /// as unexpected.
        /// </summary>
        private void DisplayScreen_Handler(object clt, object id, object type)
        {
            switch (id.ToString()) {
                case "OK":
                    FinishSigning();
                    break;
                case "Clear":
                    break;
                default:
                    _logger.LogDebug("Unexpected _pad event: " + id.ToString());
                    break;
            }
        }

        /// <summary>
        /// Saves only when a signature was captured, then closes the wizard in either case.
        /// </summary>
        private void FinishSigning()
        {
            _logger.LogDebug("FinishSigning scriptCompleted");
            SigObj SigObj = (SigObj)SigCtl.Signature;
            if (SigObj.IsCaptured)
            {
                ((ISigObj4)SigObj)["AdditionalData"] = "C# Wizard test: Additional data";
                // Ticks in the name keep successive saves from overwriting each other.
                string fileName = string.Format($"{_applicationPaths.SignaturesDir}/sign_{DateTime.Now.Ticks}.png");

                // Renders the signature as a 200 by 150 PNG written to fileName.
                SigObj.RenderBitmap(fileName, 200, 150, "image/png", 0.5f, 0xff0000, 0xffffff, -1.0f, -1.0f, RBFlags.RenderOutputFilename | RBFlags.RenderColor32BPP | RBFlags.RenderEncodeData);
                _logger.LogDebug($"Loading image from {fileName}");

                // The file is loaded back into a BitmapImage before the event is raised; handlers
                // receive only the path.
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri(fileName, UriKind.Absolute);
                image.EndInit();
                
                if(image != null)
                    FinishSigningEvent?.Invoke(this, new FileEventArgs() { FilePath = fileName });
            }
            CloseSignWizard();
        }

        /// <summary>
        /// Connects again before blanking. When that succeeds, an empty Reset and Display clear the
        /// screen, the pad is disconnected, and the handler is removed so later pad events are
        /// ignored.
        /// </summary>
        private void CloseSignWizard()
        {
            _logger.LogDebug("closeSignWizard()");
            SignatureScriptIsRunning = false;
            var result = WizCtl.PadConnect();
            if (result)
            {
                WizCtl?.Reset();
                WizCtl?.Display();
                WizCtl?.PadDisconnect();
                WizCallback.EventHandler = null;
                WizCtl?.SetEventHandler(WizCallback);
            }
        }
    }

    /// <summary>
    /// Layout for one pad size: the vertical positions of the signature line and the who/why
    /// labels, the button width, and three Verdana fonts that differ only in size.
    /// </summary>
    internal class TPad
    {
        private readonly string padFont = "Verdana";
        public string Model;
        public stdole.IFontDisp TextFont;
        public stdole.IFontDisp ButtonFont;
        public stdole.IFontDisp SigLineFont;
        public int signatureLineY, whoY, whyY, buttonWidth;

        public TPad(string model, int signatureLineY, int whoY, int whyY, int textFontSize, int buttonFontSize, int signLineSize, int buttonWidth)
        {
            Model = model;
            this.signatureLineY = signatureLineY;
            this.whoY = whoY;
            this.whyY = whyY;
            this.buttonWidth = buttonWidth;
            TextFont = SetFontProperties(padFont, textFontSize);
            ButtonFont = SetFontProperties(padFont, buttonFontSize);
            SigLineFont = SetFontProperties(padFont, signLineSize);
        }

        /// <summary>
        /// Builds a COM font object with the given family and size, assignable to WizCtl.Font.
        /// </summary>
        private stdole.IFontDisp SetFontProperties(string fontName, int fontSize)
        {
            stdole.IFontDisp fontDisp = (stdole.IFontDisp)new stdole.StdFont();
            fontDisp.Name = fontName;
            fontDisp.Size = fontSize;
            return fontDisp;
        }
    }
}
