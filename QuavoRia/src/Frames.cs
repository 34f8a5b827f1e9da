/*
 * Converts bitmaps to and from packed 32-bit pixel buffers and blends two such buffers, for
 * cross-fading between frames. Read fills a buffer with premultiplied bytes, Lerp mixes two
 * buffers of equal length by a weight, and ToBitmap turns premultiplied bytes back into a
 * straight-alpha bitmap. Buffers hold width*height*4 bytes with no row padding, and byte 3 of each
 * pixel is alpha.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace QuavoRia
{
    internal static class Frames
    {
        // อ่าน pixel ของบิตแมปเป็น 32 bpp (premultiplied) เข้า buffer ขนาด w*h*4
        public static void Read(Bitmap frame, byte[] dst)
        {
            var d = frame.LockBits(new Rectangle(0, 0, frame.Width, frame.Height),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            try
            {
                int row = frame.Width * 4;
                // When the locked stride equals the packed row width, one block copy fills dst;
                // otherwise each row is copied on its own so stride padding is skipped.
                if (d.Stride == row)
                    Marshal.Copy(d.Scan0, dst, 0, dst.Length);
                else
                    for (int y = 0; y < frame.Height; y++)
                        Marshal.Copy(new IntPtr(d.Scan0.ToInt64() + (long)y * d.Stride),
                                     dst, y * row, row);
            }
            finally { frame.UnlockBits(d); }
        }

        // ผลรวมถ่วงน้ำหนักของเฟรม a,b : o = a + (b-a)*t — ใช้ทำ cross-fade ระหว่างเฟรม
        public static void Lerp(byte[] a, byte[] b, float t, byte[] o)
        {
            // The weight is clamped to 0..1 and scaled to 0..256 fixed point, so t=1 gives exactly
            // b; for t=0.5 (128), a=100, b=200 gives 100+((100*128)>>8)=150, and a=200, b=100
            // gives 200+(-12800>>8)=150.
            int w256 = (int)(Math.Max(0f, Math.Min(1f, t)) * 256);
            for (int i = 0; i < o.Length; i++)
                o[i] = (byte)(a[i] + (((b[i] - a[i]) * w256) >> 8));
        }

        // สร้างบิตแมป Format32bppArgb จาก buffer 32 bpp
        public static Bitmap ToBitmap(byte[] src, int w, int h)
        {
            var o = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            // premultiplied -> straight alpha.
            var straight = new byte[src.Length];
            // Fully transparent pixels are skipped and stay all zero in straight.
            for (int i = 0; i < src.Length; i += 4)
            {
                // Each colour channel is multiplied by 255 and divided by alpha, capped at 255;
                // for example a=128 and c=64 gives 64*255/128=127.
                int a = src[i + 3];
                if (a == 0) continue;
                straight[i]     = (byte)Math.Min(255, (src[i]     * 255) / a);
                straight[i + 1] = (byte)Math.Min(255, (src[i + 1] * 255) / a);
                straight[i + 2] = (byte)Math.Min(255, (src[i + 2] * 255) / a);
                straight[i + 3] = (byte)a;
            }
            var d = o.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly,
                PixelFormat.Format32bppArgb);
            try
            {
                int row = w * 4;
                // Rows are copied one by one because the new bitmap's stride may be wider than
                // w*4.
                for (int y = 0; y < h; y++)
                    Marshal.Copy(straight, y * row, new IntPtr(d.Scan0.ToInt64() + (long)y * d.Stride), row);
            }
            finally { o.UnlockBits(d); }
            return o;
        }
    }
}
