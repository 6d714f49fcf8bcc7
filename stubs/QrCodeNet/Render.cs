// Replaces QrCode.Net, which isn't served here: the members QRCodeEncoder calls, rendered with plain WPF.
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Gma.QrCodeNet.Encoding.Windows.Render
{
    /// <summary>
    /// How many light modules stand round each side of the symbol.
    /// </summary>
    public enum QuietZoneModules
    {
        Two = 2
    }

    public enum ImageFormatEnum
    {
        PNG
    }

    public class FixedModuleSize
    {
        public FixedModuleSize(int moduleSize, QuietZoneModules quietZone)
        {
            ModuleSize = moduleSize;
            QuietZone = (int)quietZone;
        }

        public int ModuleSize { get; private set; }

        public int QuietZone { get; private set; }
    }

    public class WriteableBitmapRenderer
    {
        #region Member

        private readonly FixedModuleSize m_Size;
        private readonly Color m_Dark;
        private readonly Color m_Light;

        #endregion

        public WriteableBitmapRenderer(FixedModuleSize size, Color dark, Color light)
        {
            m_Size = size;
            m_Dark = dark;
            m_Light = light;
        }

        /// <summary>
        /// Paints the quiet zone and the modules into the bitmap from its top left corner, in its
        /// pixel format, as far as they fit.
        /// </summary>
        public void Draw(WriteableBitmap bitmap, bool[,] matrix)
        {
            var source = new FormatConvertedBitmap(Render(matrix), bitmap.Format, bitmap.Palette, 0);
            var rect = new Int32Rect(0, 0,
                Math.Min(source.PixelWidth, bitmap.PixelWidth), Math.Min(source.PixelHeight, bitmap.PixelHeight));
            int stride = (rect.Width * bitmap.Format.BitsPerPixel + 7) / 8;
            var pixels = new byte[stride * rect.Height];
            source.CopyPixels(rect, pixels, stride, 0);
            bitmap.WritePixels(rect, pixels, stride, 0);
        }

        /// <summary>
        /// Writes the symbol with its quiet zone as a PNG, moduleSize pixels a module.
        /// </summary>
        public void WriteToStream(bool[,] matrix, ImageFormatEnum format, Stream stream)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(Render(matrix)));
            encoder.Save(stream);
        }

        /// <summary>
        /// A new Bgra32 bitmap of (modules + 2 × quiet zone) × moduleSize pixels a side.
        /// </summary>
        private BitmapSource Render(bool[,] matrix)
        {
            int modules = matrix.GetLength(0);
            int pixels = (modules + 2 * m_Size.QuietZone) * m_Size.ModuleSize;
            int stride = pixels * 4;
            var data = new byte[stride * pixels];
            for (int y = 0; y < pixels; y++)
            {
                for (int x = 0; x < pixels; x++)
                {
                    int row = y / m_Size.ModuleSize - m_Size.QuietZone;
                    int column = x / m_Size.ModuleSize - m_Size.QuietZone;
                    bool dark = row >= 0 && row < modules && column >= 0 && column < modules && matrix[row, column];
                    var color = dark ? m_Dark : m_Light;
                    int i = y * stride + x * 4;
                    data[i] = color.B;
                    data[i + 1] = color.G;
                    data[i + 2] = color.R;
                    data[i + 3] = color.A;
                }
            }
            return BitmapSource.Create(pixels, pixels, 96, 96, PixelFormats.Bgra32, null, data, stride);
        }
    }
}
