// Stands in for the Wacom Signature SDK signature object (COM). No pad is ever connected,
// so no ink is ever captured.
using System;
using System.Collections.Generic;

namespace Florentis
{
    public interface ISigObj4
    {
        object this[string name] { get; set; }
    }

    [Flags]
    public enum RBFlags
    {
        RenderOutputFilename = 0x1,
        RenderColor32BPP = 0x2,
        RenderEncodeData = 0x4
    }

    public class SigObj : ISigObj4
    {
        private readonly Dictionary<string, object> _extraData = new Dictionary<string, object>();

        public bool IsCaptured => false;

        /// <summary>
        /// Additional data stored with the signature.
        /// </summary>
        public object this[string name]
        {
            get => _extraData.TryGetValue(name, out var value) ? value : null;
            set => _extraData[name] = value;
        }

        /// <summary>
        /// Renders the captured ink to an image; no ink is ever captured, so this refuses.
        /// </summary>
        public void RenderBitmap(string fileName, int width, int height, string mimeType, float inkWidth, int inkColor, int backgroundColor, float paddingX, float paddingY, RBFlags flags)
        {
            throw new InvalidOperationException("No signature has been captured.");
        }
    }
}
