/*
 * Tests Locking's copy helpers on padded 24 bpp rows and on an 8 bpp indexed bitmap with its own
 * palette, comparing each result with the source pixel by pixel. Also checks that writes through
 * the pointer stay after disposal, and that ProgressManaged's Dispose frees its handles and can
 * run twice.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using IPManaged;
using Xunit;

public class LockingTests
{
	// 3 px of 24bpp make 9 bytes a row, padded to a stride of 12.
	private static Bitmap Make24()
	{
		Bitmap bitmap = new Bitmap(3, 2, PixelFormat.Format24bppRgb);
		for(int y = 0; y < 2; y++)
		{
			for(int x = 0; x < 3; x++)
			{
				// Each pixel gets its own colour from x and y, so a shifted row or byte would fail
				// the comparison. For example, (2, 1) is (20, 21, 61).
				bitmap.SetPixel(x, y, Color.FromArgb(10 * x, 20 + y, 30 * x + y));
			}
		}
		return bitmap;
	}

	private static void AssertSamePixels(Bitmap expected, Bitmap actual)
	{
		Assert.Equal(expected.Size, actual.Size);
		Assert.Equal(expected.PixelFormat, actual.PixelFormat);
		for(int y = 0; y < expected.Height; y++)
		{
			for(int x = 0; x < expected.Width; x++)
			{
				Assert.Equal(expected.GetPixel(x, y).ToArgb(), actual.GetPixel(x, y).ToArgb());
			}
		}
	}

	[Fact]
	public void CopiesBitmapWithPaddedRows()
	{
		using(Bitmap source = Make24())
		using(Bitmap copy = Locking.CreateCopyStatic(source))
		{
			AssertSamePixels(source, copy);
		}
	}

	[Fact]
	public void CopyStaticFillsFittingDestinationOrReturnsFreshCopy()
	{
		using(Bitmap source = Make24())
		{
			Bitmap fitting = new Bitmap(3, 2, PixelFormat.Format24bppRgb);
			Assert.Same(fitting, Locking.CopyStatic(fitting, source));
			AssertSamePixels(source, fitting);
			AssertSamePixels(source, Locking.CopyStatic(null, source));

			Bitmap wrong_size = new Bitmap(4, 2, PixelFormat.Format24bppRgb);
			// A destination of the wrong size is not filled. CopyStatic returns a new bitmap, and
			// the asserts show that the one passed in has been disposed, so reading its Width
			// throws.
			Bitmap result = Locking.CopyStatic(wrong_size, source);
			Assert.NotSame(wrong_size, result);
			Assert.Throws<ArgumentException>(() => wrong_size.Width);
			AssertSamePixels(source, result);
		}
	}

	[Fact]
	public void WritesThroughPointerStayAfterDispose()
	{
		using(Bitmap bitmap = new Bitmap(3, 2, PixelFormat.Format24bppRgb))
		{
			using(Locking locking = new Locking(bitmap))
			{
				// Blue, green, red of pixel (1, 1).
				Marshal.Copy(new byte[] { 1, 2, 3 }, 0, locking.Pointer + 1 * locking.Stride + 3, 3);
				// Dispose is called inside the using, so the using's own Dispose runs a second
				// time on the same Locking.
				locking.Dispose();
			}
			Assert.Equal(Color.FromArgb(3, 2, 1).ToArgb(), bitmap.GetPixel(1, 1).ToArgb());
		}
	}

	[Fact]
	public void CopiesIndexedBitmapWithItsPalette()
	{
		using(Bitmap source = new Bitmap(3, 1, PixelFormat.Format8bppIndexed))
		{
			ColorPalette palette = source.Palette;
			palette.Entries[7] = Color.FromArgb(255, 12, 34, 56);
			source.Palette = palette;
			using(Locking locking = new Locking(source))
			{
				// Writes palette index 7 into the third pixel, at byte offset 2 of row 0.
				Marshal.WriteByte(locking.Pointer, 2, 7);
			}
			using(Bitmap copy = Locking.CreateCopyStatic(source))
			{
				// Without the palette, index 7 would show the default palette's colour.
				AssertSamePixels(source, copy);
			}
		}
	}

	private class Pinning: ProgressManaged
	{
		public Pinning()
		{
			// Allocating this handle makes Allocated true before Dispose runs.
			hWorker = GCHandle.Alloc(new object());
		}

		public bool Allocated
		{
			get
			{
				return hDelegate.IsAllocated || hWorker.IsAllocated;
			}
		}
	}

	[Fact]
	public void ProgressDisposeFreesHandlesAndCanRunAgain()
	{
		Pinning progress = new Pinning();
		Assert.True(progress.Allocated);
		progress.Dispose();
		Assert.False(progress.Allocated);
		// A second Dispose must not throw on handles that are already freed.
		progress.Dispose();
	}
}
