using System;
using System.Drawing;
using System.Drawing.Imaging;
using IPManaged;

public static class Program
{
	// Example.exe INPUT OUTPUT: copies INPUT through Locking and saves the copy as PNG.
	public static void Main(string[] args)
	{
		using(Bitmap input = new Bitmap(args[0]))
		using(Bitmap copy = Locking.CreateCopyStatic(input))
		{
			using(Locking copy_locking = new Locking(copy))
			{
				Console.WriteLine("{0}x{1} {2} stride {3}", copy.Width, copy.Height, copy.PixelFormat, copy_locking.Stride);
			}
			copy.Save(args[1], ImageFormat.Png);
		}
	}
}
