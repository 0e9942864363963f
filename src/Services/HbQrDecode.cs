/*
 * Reads QR code text from an image file or from image bytes. SkiaSharp decodes the image, and its
 * pixels are copied into an RGB buffer for ZXing. The multi-barcode reader runs first, and a
 * single QR read is tried only when that finds nothing. The result holds distinct non-blank texts
 * and is empty on any failure.
 */
using SkiaSharp;
using ZXing;
using ZXing.Common;
using ZXing.Multi;
using ZXing.QrCode;

namespace TelriRel.Services;

internal static class HbQrDecode
{
    public static List<string> DecodeFile(string path)
    {
        try
        {
            using var bmp = SKBitmap.Decode(path);
            return bmp is null ? new List<string>() : Decode(bmp);
        }
        catch { return new List<string>(); }
    }

    public static List<string> DecodeBytes(byte[] data)
    {
        try
        {
            using var bmp = SKBitmap.Decode(data);
            return bmp is null ? new List<string>() : Decode(bmp);
        }
        catch { return new List<string>(); }
    }

    private static List<string> Decode(SKBitmap bmp)
    {
        var list = new List<string>();
        try
        {
            int w = bmp.Width, h = bmp.Height;
            // Capping each side at 8192 bounds the buffer at 8192 × 8192 × 3 = 201,326,592 bytes.
            if (w <= 0 || h <= 0 || w > 8192 || h > 8192) return list;
            // Copy the pixels into one RGB buffer (3 bytes/px) for ZXing.
            var rgb = new byte[(long)w * h * 3];
            int p = 0;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var c = bmp.GetPixel(x, y);
                    rgb[p++] = c.Red; rgb[p++] = c.Green; rgb[p++] = c.Blue;
                }
            var source = new RGBLuminanceSource(rgb, w, h);
            var bin = new BinaryBitmap(new HybridBinarizer(source));
            // TRY_HARDER trades speed for a more thorough search of the image.
            var hints = new Dictionary<DecodeHintType, object> { [DecodeHintType.TRY_HARDER] = true };
            try
            {
                var results = new GenericMultipleBarcodeReader(new QRCodeReader()).decodeMultiple(bin, hints);
                if (results is not null)
                    foreach (var r in results)
                        if (!string.IsNullOrWhiteSpace(r?.Text) && !list.Contains(r.Text)) list.Add(r.Text);
            }
            catch { }
            // The single-code reader is a fallback for when the multi-reader throws or returns
            // nothing.
            if (list.Count == 0)
            {
                try
                {
                    var one = new QRCodeReader().decode(bin, hints);
                    if (!string.IsNullOrWhiteSpace(one?.Text)) list.Add(one.Text);
                }
                catch { }
            }
        }
        catch { }
        return list;
    }
}
