using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using WinBioNET.Enums;

namespace Torlanex.Warpper
{
    /// <summary>
    /// One captured sample: the outcome of the capture and, in factory-test mode, the image and the
    /// other data blocks that Fingerprint.FetchSampleData unpacks.
    /// </summary>
    public class CaptureSampleResult
    {
        public WinBioErrorCode OperationStatus { get; set; }

        public CaptureSampleStatus CaptureStatus { get; set; }

        public WinBioRejectDetail RejectDetial { get; set; }

        public ushort Width { get; set; }

        public ushort Height { get; set; }

        public ushort Quality { get; set; }

        public ushort Coverage { get; set; }

        public int SampleSize { get; set; }

        /// <summary>
        /// One grey byte a pixel, Width bytes a row, rows from the top.
        /// </summary>
        public byte[] ImageData { get; set; }

        public byte[] RawData { get; set; }

        public byte[] BaseData { get; set; }

        public byte[] SampleHeader { get; set; }

        public byte[] BrokenPointerData { get; set; }

        public byte[] AntiFake { get; set; }

        /// <summary>
        /// ImageData as a new 8-bit grey bitmap of Width x Height on each read; null without image
        /// data.
        /// </summary>
        public Bitmap Picture
        {
            get
            {
                if (ImageData == null)
                {
                    return null;
                }

                var bitmap = new Bitmap(Width, Height, PixelFormat.Format8bppIndexed);
                var palette = bitmap.Palette;
                for (int i = 0; i < 256; i++)
                {
                    palette.Entries[i] = Color.FromArgb(i, i, i);
                }
                bitmap.Palette = palette;

                // Bitmap rows are padded to a multiple of 4 bytes, so the image is copied row by row.
                var data = bitmap.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
                for (int row = 0; row < Height; row++)
                {
                    Marshal.Copy(ImageData, row * Width, data.Scan0 + row * data.Stride, Width);
                }
                bitmap.UnlockBits(data);
                return bitmap;
            }
        }

        /// <summary>
        /// Clears every member, so a reused result keeps nothing of the previous capture.
        /// </summary>
        public void Reset()
        {
            OperationStatus = default;
            CaptureStatus = default;
            RejectDetial = default;
            Width = Height = Quality = Coverage = 0;
            SampleSize = 0;
            ImageData = RawData = BaseData = SampleHeader = BrokenPointerData = AntiFake = null;
        }
    }
}
