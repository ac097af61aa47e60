using System;
using SvgNet.SvgGdi;

namespace Quest.Graph2D
{
	/// <summary>
	/// Factory class for creating <see cref="IGraphics"/> objects.
	/// </summary>
	/// <seealso cref="IGraphics"/>
    public class GraphicsFactory
    {
		/// <summary>
		/// Defers saving a bitmap to a file until disposal, so the file holds everything drawn
		/// through the graphics.
		/// </summary>
		class ImageSaver : IDisposable
		{
			private System.Drawing.Image _image;
			private System.Drawing.Imaging.ImageFormat _imageFormat;
			private string _fileName;

			public ImageSaver(string fileName, System.Drawing.Image image, System.Drawing.Imaging.ImageFormat imageFormat)
			{
				this._image = image;
				this._imageFormat = imageFormat;
				this._fileName = fileName;
			}

			public void Dispose()
			{
				if (_image != null)
				{
					try
					{
						// The file is written only when the saver is disposed, which happens when
						// the owning GdiGraphics is disposed, so nothing reaches disk until
						// drawing has finished.
						_image.Save(_fileName, _imageFormat);
					}
					finally
					{
						// Disposing and clearing the image in finally makes a second Dispose a
						// no-op, even if the first Save threw.
						_image.Dispose();
						_image = null;
					}
				}
			}
		}

		/// <summary>
		/// Closes an EMF metafile and the stream it writes into, in that order, when disposed.
		/// </summary>
		private class MetafileSaver : IDisposable
		{
			private IDisposable _metafile;
			private IDisposable _metafileStream;

			public MetafileSaver(IDisposable metafile, IDisposable metafileStream)
			{
				this._metafile = metafile;
				this._metafileStream = metafileStream;
			}

			public void Dispose()
			{
				if (_metafile != null)
				{
					try
					{
						// The metafile is disposed before its stream so the last records are
						// flushed into a still-open stream.
						_metafile.Dispose();
						_metafileStream.Dispose();
					}
					finally
					{
						_metafile = null;
						_metafileStream = null;
					}
				}
			}
		}

        /// <summary>
        /// Creates <see cref="IGraphics"/> from a <see cref="System.Drawing.Image"/>.
        /// </summary>
        /// <param name="image">
        /// An <see cref="System.Drawing.Image"/>.
        /// </param>
        /// <returns>
        /// An <see cref="IGraphics"/> that has the image as off-screen buffer.
        /// </returns>
		public static IGraphics CreateHandle(System.Drawing.Image image)
		{
			return new GdiGraphics(System.Drawing.Graphics.FromImage(image), true, null);
		}

		/// <summary>
		/// Creates an <see cref="IGraphics"/> from a <see cref="System.Drawing.Graphics"/>.
		/// </summary>
		/// <param name="canvas">
		/// A <see cref="System.Drawing.Graphics"/> object.
		/// </param>
		/// <param name="ownHandle">
		/// Whether or not destroying the <see cref="IGraphics"/> will release
		/// the <see cref="System.Drawing.Graphics"/> aswell.
		/// </param>
		/// <returns>
		/// An <see cref="IGraphics"/>.
		/// </returns>
		public static IGraphics CreateHandle(System.Drawing.Graphics canvas, bool ownHandle)
		{
			return new GdiGraphics(canvas, ownHandle, null);
		}

		/// <summary>
		/// Creates an <see cref="IGraphics"/> that draws to a file.
		/// </summary>
		/// <param name="fileName">
		/// A path and file name where an SVG file is generated when the graphics is destroyed.
		/// </param>
		/// <returns>
		/// An <see cref="IGraphics"/>.
		/// </returns>
		public static IGraphics CreateSvgWriter(string fileName)
		{
			return new SvgGraphics(fileName);
		}

		/// <summary>
		/// Creates an <see cref="IGraphics"/> that draws to a file.
		/// </summary>
		/// <param name="fileName">
		/// A path and file name where a picture file is generated when the graphics is destroyed.
		/// </param>
		/// <param name="imageWidth">
		/// The width of the picture.
		/// </param>
		/// <param name="imageHeight">
		/// The height of the picture.
		/// </param>
		/// <param name="imageFormat">
		/// The format of the picture. Valid formats are <code>ImageFormat.Bmp</code>,
		/// <code>ImageFormat.Png</code>, <code>ImageFormat.Jpeg</code>, and
		/// <code>ImageFormat.Emf</code>.
		/// </param>
		/// <returns>
		/// An <see cref="IGraphics"/>.
		/// </returns>
		/// <exception cref="NotSupportedException">
		/// If the value for <paramref name="imageFormat"/> is not supported.
		/// </exception>
		/// <seealso cref="System.Drawing.Imaging.ImageFormat"/>
		public static IGraphics CreateImageWriter(string fileName, int imageWidth, int imageHeight, System.Drawing.Imaging.ImageFormat imageFormat)
		{
            // Bitmap formats draw into an in-memory bitmap that is saved on disposal; EMF records
            // into a file stream; any other format throws.
            if ((imageFormat == System.Drawing.Imaging.ImageFormat.Bmp)
                || (imageFormat == System.Drawing.Imaging.ImageFormat.Jpeg)
                || (imageFormat == System.Drawing.Imaging.ImageFormat.Png))
			{
				System.Drawing.Image image = new System.Drawing.Bitmap(imageWidth, imageHeight);
				System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(image);
				IDisposable imageSaver = new ImageSaver(fileName, image, imageFormat);
				return new GdiGraphics(graphics, true, imageSaver);
			}
            else if (imageFormat == System.Drawing.Imaging.ImageFormat.Emf)
			{
				// The stream stays open past this method, because the metafile writes into it
				// while drawing; MetafileSaver closes it when the returned graphics is disposed.
				System.IO.FileStream stream = new System.IO.FileStream(fileName, System.IO.FileMode.Create);
				
				using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(1, 1))
				{
					using (System.Drawing.Graphics dummy = System.Drawing.Graphics.FromImage(bitmap))
					{
						IntPtr hdc = dummy.GetHdc();
						System.Drawing.Rectangle bounds = new System.Drawing.Rectangle(0, 0, imageWidth, imageHeight);
						// The metafile takes its resolution and reference device from the handle
						// of a 1x1 bitmap graphics; the frame bounds are in pixels, like the
						// bitmap formats, so a width of 800 gives a frame 800 pixels wide.
						System.Drawing.Image image = new System.Drawing.Imaging.Metafile(stream, hdc, bounds, System.Drawing.Imaging.MetafileFrameUnit.Pixel, System.Drawing.Imaging.EmfType.EmfPlusDual);
						System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(image);
						// The device context must be released before the dummy graphics and bitmap
						// are disposed when the using blocks end; the metafile keeps its reference
						// data after that.
						dummy.ReleaseHdc();

						IDisposable metafileSaver = new MetafileSaver(image, stream);
						
						return new GdiGraphics(graphics, true, metafileSaver);
					}
				}
			}
			else
			{
				throw new System.NotSupportedException();
			}
		}
	}
}
