/*
 * Turns an image file into a JPEG data URL for the account page. It returns an anonymous object
 * carrying either dataUrl, width, height and byte count, or an error string.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace DeviceBattery;

/// <summary>头像上传前的处理:读图、(crop 时取中间的正方形)、长边缩到 maxSide,
/// 压成不超过 maxBytes 的 JPEG,交给账号页一个 data URL。读不了或压不下去返回 error。</summary>
internal static class AvatarImage
{
    public static object Prepare(string file, int maxSide, int maxBytes, bool crop)
    {
        try
        {
            using var src = Image.FromFile(file);
            var r = new Rectangle(0, 0, src.Width, src.Height);
            if (crop) { int s = Math.Min(r.Width, r.Height); r = new Rectangle((r.Width - s) / 2, (r.Height - s) / 2, s, s); }
            // k is capped at 1, so an image is never enlarged. For example, an 800x600 file with
            // crop gives the square (100,0,600,600), and maxSide 256 then makes k = 256/600, for a
            // 256x256 result.
            double k = Math.Min(1.0, (double)maxSide / Math.Max(r.Width, r.Height));
            int w = Math.Max(1, (int)Math.Round(r.Width * k)), h = Math.Max(1, (int)Math.Round(r.Height * k));
            using var bmp = new Bitmap(w, h);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);   // JPEG 没有透明:透明处垫白
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(src, new Rectangle(0, 0, w, h), r, GraphicsUnit.Pixel);
            }
            var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            // Tries falling quality steps and returns the first encoding that fits within
            // maxBytes; if even quality 40 is too big, the size error is returned.
            foreach (long q in new long[] { 90, 80, 70, 55, 40 })
            {
                using var ms = new MemoryStream();
                using var ps = new EncoderParameters(1);
                ps.Param[0] = new EncoderParameter(Encoder.Quality, q);
                bmp.Save(ms, jpeg, ps);
                if (ms.Length <= maxBytes)
                    return new { dataUrl = "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray()), width = w, height = h, bytes = ms.Length };
            }
            return new { error = L10n.L("图片太大，换一张小一点的") };
        }
        catch (Exception e) { KMLog.Write("头像读图失败:" + e.Message, "[账号]"); return new { error = L10n.L("读不了这张图片") }; }
    }
}
