/*
 * Draws an Icon onto a new Bitmap, either at the icon's own size or scaled into 16 by 16 pixels.
 * The drawing surface is disposed, the bitmap is left to the caller, and a null icon yields null.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace System.Drawing
{
    public class IconHelper
    {
        public static Bitmap GetBitmap(Icon icon)
        {
            if (icon == null) return null;

            Bitmap bmp = new Bitmap(icon.Width, icon.Height);
            Graphics gm = Graphics.FromImage(bmp);
            try
            {
                gm.DrawIcon(icon, 0, 0);
            }
            finally
            {
                gm.Dispose();
            }

            return bmp;
        }

        public static Bitmap GetSmallBitmap(Icon icon)
        {
            if (icon == null) return null;

            // Drawing into the full rectangle scales the icon, so a 32 by 32 icon is shrunk to 16
            // by 16.
            Bitmap bmp = new Bitmap(16, 16);
            Graphics gm = Graphics.FromImage(bmp);
            try
            {
                gm.DrawIcon(icon, new Rectangle(0, 0, bmp.Width, bmp.Height));
            }
            finally
            {
                gm.Dispose();
            }

            return bmp;
        }
    }
}
