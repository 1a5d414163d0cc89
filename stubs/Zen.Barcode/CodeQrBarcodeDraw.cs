// Stand-in for Zen.Barcode.Rendering.Framework, which no registry serves: the QR code drawing that
// EnrollOfflineTotpForm calls, handed on to QRCoder at the requested version, error correction
// and scale.
using System.Drawing;
using QRCoder;

namespace Zen.Barcode
{
    public enum QrErrorCorrection
    {
        Low,
        Medium,
        Quality,
        High
    }

    public class BarcodeMetrics
    {
    }

    public class BarcodeMetricsQr : BarcodeMetrics
    {
        public QrErrorCorrection ErrorCorrection { get; set; } = QrErrorCorrection.Medium;

        /// <summary>Output pixels for each module of the code.</summary>
        public int Scale { get; set; } = 1;

        /// <summary>The QR version (1 to 40), or 0 for the smallest that holds the text.</summary>
        public int Version { get; set; }
    }

    public static class BarcodeDrawFactory
    {
        public static CodeQrBarcodeDraw CodeQr { get; } = new CodeQrBarcodeDraw();
    }

    public class CodeQrBarcodeDraw
    {
        public BarcodeMetrics GetDefaultMetrics(int maxHeight)
        {
            return new BarcodeMetricsQr();
        }

        /// <summary>
        /// Draws the code black on white with a quiet zone of one module on each side.
        /// </summary>
        public Image Draw(string text, BarcodeMetrics metrics)
        {
            var qr = (BarcodeMetricsQr)metrics;
            var eccLevel = (QRCodeGenerator.ECCLevel)(int)qr.ErrorCorrection;
            using (var generator = new QRCodeGenerator())
            using (var data = generator.CreateQrCode(text, eccLevel, requestedVersion: qr.Version > 0 ? qr.Version : -1))
            using (var modules = new QRCode(data).GetGraphic(qr.Scale, Color.Black, Color.White, false))
            {
                var image = new Bitmap(modules.Width + 2 * qr.Scale, modules.Height + 2 * qr.Scale);
                using (var graphics = Graphics.FromImage(image))
                {
                    graphics.Clear(Color.White);
                    graphics.DrawImageUnscaled(modules, qr.Scale, qr.Scale);
                }
                return image;
            }
        }
    }
}
