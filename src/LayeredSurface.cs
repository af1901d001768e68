/*
 * Keeps one offscreen 32-bit premultiplied-alpha pixel buffer that GDI+ draws into and that is
 * then pushed to a layered window as its whole image. Ensure must run before drawing; it rebuilds
 * the memory DC, DIB section, Bitmap wrapper and Graphics only when the size changes. Present
 * flushes the drawing and hands the memory DC to UpdateLayeredWindow. Release tears everything
 * down and resets size, so the next Ensure builds afresh.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace TaskbarCreatures
{
    // The one place this program touches GDI: a 32bpp premultiplied DIB
    // section selected into a memory DC and handed to UpdateLayeredWindow.
    internal sealed class LayeredSurface : IDisposable
    {
        const byte AC_SRC_OVER = 0, AC_SRC_ALPHA = 1;
        const int ULW_ALPHA = 2;

        IntPtr memDc = IntPtr.Zero;
        IntPtr dib = IntPtr.Zero;
        IntPtr oldBitmap = IntPtr.Zero;
        Bitmap bitmap;
        Graphics graphics;
        Size size = Size.Empty;

        public Graphics Graphics { get { return graphics; } }
        public Bitmap Bitmap { get { return bitmap; } }

        public void Ensure(Size wanted)
        {
            if (wanted.Width <= 0 || wanted.Height <= 0)
                throw new ArgumentException("empty surface");
            // A same-sized request reuses the buffer, so calling Ensure before every frame costs
            // nothing until the size changes.
            if (graphics != null && wanted == size)
                return;
            Release();

            memDc = Native.CreateCompatibleDC(IntPtr.Zero);
            var header = new Native.BITMAPINFOHEADER();
            header.biSize = 40;
            header.biWidth = wanted.Width;
            header.biHeight = -wanted.Height; // top-down rows: (0,0) is the top-left corner
            header.biPlanes = 1;
            header.biBitCount = 32;
            header.biCompression = 0;
            IntPtr bits;
            dib = Native.CreateDIBSection(memDc, ref header, 0, out bits, IntPtr.Zero, 0);
            if (dib == IntPtr.Zero || bits == IntPtr.Zero)
            {
                Release();
                throw new OutOfMemoryException("CreateDIBSection failed");
            }
            // The DIB stays selected into memDc because UpdateLayeredWindow reads its pixels from
            // that DC; the previous bitmap is kept so Release can put it back.
            oldBitmap = Native.SelectObject(memDc, dib);

            // Stride is width times 4 because 32bpp rows need no padding; a 100-pixel width gives
            // 400 bytes per row. The Bitmap points at the DIB's bits, so drawing through graphics
            // writes straight into what Present sends.
            bitmap = new Bitmap(wanted.Width, wanted.Height, wanted.Width * 4, PixelFormat.Format32bppPArgb, bits);
            graphics = Graphics.FromImage(bitmap);
            size = wanted;
        }

        public bool Present(IntPtr hwnd, Point location, byte opacity)
        {
            if (graphics == null)
                return false;
            // Sync so every drawing call has finished before the DIB is
            // handed over.
            graphics.Flush(System.Drawing.Drawing2D.FlushIntention.Sync);

            var dst = new Native.POINT { X = location.X, Y = location.Y };
            var src = new Native.POINT();
            var sz = new Native.SIZE { cx = size.Width, cy = size.Height };
            // AC_SRC_ALPHA makes the blend use per-pixel alpha, matching the premultiplied format;
            // opacity then scales the whole image, and 255 leaves it unchanged.
            var blend = new Native.BLENDFUNCTION
            {
                BlendOp = AC_SRC_OVER,
                SourceConstantAlpha = opacity,
                AlphaFormat = AC_SRC_ALPHA,
            };
            return Native.UpdateLayeredWindow(hwnd, IntPtr.Zero, ref dst, ref sz, memDc, ref src, 0, ref blend, ULW_ALPHA);
        }

        void Release()
        {
            // Graphics and Bitmap go first, since both refer to the DIB memory freed below.
            if (graphics != null) { graphics.Dispose(); graphics = null; }
            if (bitmap != null) { bitmap.Dispose(); bitmap = null; }
            // The old bitmap is reselected before DeleteObject, because GDI will not delete a
            // bitmap still selected into a DC.
            if (memDc != IntPtr.Zero && oldBitmap != IntPtr.Zero)
                Native.SelectObject(memDc, oldBitmap);
            if (dib != IntPtr.Zero) { Native.DeleteObject(dib); dib = IntPtr.Zero; }
            if (memDc != IntPtr.Zero) { Native.DeleteDC(memDc); memDc = IntPtr.Zero; }
            oldBitmap = IntPtr.Zero;
            size = Size.Empty;
        }

        public void Dispose() { Release(); }
    }
}
