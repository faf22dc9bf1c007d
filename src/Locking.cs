/*
 * Copies the pixels of the locked bitmap into another bitmap of the same size and pixel format,
 * and carries the palette over for indexed formats. The destination is locked with a second
 * Locking, which is released when the copy ends.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace IPManaged
{
	public partial class Locking
	{
		private void CopyBits(Bitmap destination)
		{
			if(destination.Size != m_bitmap.Size || destination.PixelFormat != m_bitmap.PixelFormat)
			{
				throw new ArgumentException("The destination differs in size or pixel format.", "destination");
			}
			if((m_bitmap.PixelFormat & PixelFormat.Indexed) != 0)
			{
				destination.Palette = m_bitmap.Palette;
			}
			using(Locking dst_locking = new Locking(destination))
			{
				// A row's own bytes, without the padding that either stride may add.
				int length = (m_bitmap.Width * Image.GetPixelFormatSize(m_bitmap.PixelFormat) + 7) / 8;
				// For 3 pixels at 24 bpp, (72 + 7) / 8 = 9 bytes, which is below a stride of 12,
				// so row padding is not copied.
				length = Math.Min(length, Math.Min(Math.Abs(Stride), Math.Abs(dst_locking.Stride)));
				byte[] row = new byte[length];
				for(int y = 0; y < m_bitmap.Height; y++)
				{
					Marshal.Copy(Pointer + y * Stride, row, 0, length);
					Marshal.Copy(row, 0, dst_locking.Pointer + y * dst_locking.Stride, length);
				}
			}
		}
	}
}
