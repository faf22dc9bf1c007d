/*
 * Wraps GDI+ bitmap locking and GC handle release in the IDisposable pattern. Locking locks a
 * whole bitmap for reading and writing in its constructor and unlocks it on Dispose or
 * finalization, giving out the first scan line's address and the stride while locked. Its static
 * helpers lock a source bitmap, then pass either a given bitmap or a new one of the same size and
 * format to CopyBits. ProgressManaged frees two GCHandles that derived classes allocate, and
 * ImageProcessorManaged keeps the same disposal shape with nothing to release.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace IPManaged
{
	public abstract class ProgressManaged: System.IDisposable
	{
		protected GCHandle hDelegate;
		protected GCHandle hWorker;

		public ProgressManaged()
		{
		}

		~ProgressManaged()
		{
			Dispose(false);
		}

		private void Release()
		{
			Disposing();
		}

		private void Disposing()
		{
			// GCHandle.Free throws on a handle that isn't allocated, so these checks let Disposing
			// run more than once without failing.
			if(hDelegate.IsAllocated)
			{
				hDelegate.Free();
			}
			if(hWorker.IsAllocated)
			{
				hWorker.Free();
			}
		}
		protected virtual void Dispose(bool disposing)
		{
			if(disposing)
			{
				Disposing();
			}
			else
			{
				Disposing();
			}
		}
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}	
	}

	public partial class Locking: System.IDisposable
	{
		private BitmapData m_bmpData = null;
		private Bitmap m_bitmap = null;

		public Locking(Bitmap bitmap)
		{
			m_bitmap = bitmap;

			Rectangle rect = new Rectangle(0, 0, m_bitmap.Width, bitmap.Height);

			// The bitmap stays locked from here until Dispose, so other locks on it fail
			// meanwhile.
			m_bmpData = m_bitmap.LockBits(rect,ImageLockMode.ReadWrite, m_bitmap.PixelFormat);
		}

		~Locking()
		{
			try
			{
				Dispose(false);
			}
			catch(Exception)
			{
				// The bitmap may be finalized first.
			}
		}

		private void Unlock()
		{
			m_bitmap.UnlockBits(m_bmpData);
		}

		private void Disposing()
		{
			if(m_bmpData != null)
			{
				m_bitmap.UnlockBits(m_bmpData);
				// Clearing the data makes a second Dispose skip UnlockBits.
				m_bmpData = null;
			}
		}
		public Bitmap CreateCopy()
		{
			Bitmap bitmap = new Bitmap(m_bitmap.Width, m_bitmap.Height, m_bitmap.PixelFormat);	
			CopyBits(bitmap);
			return bitmap;
		}		
		public IntPtr Pointer
		{
			get
			{
				// Only valid while locked; after Dispose m_bmpData is null and this throws.
				return m_bmpData.Scan0;		
			}
		}
		public int Stride
		{
			get
			{
				return m_bmpData.Stride;		
			}
		}
		public static Bitmap CopyStatic(Bitmap destination, Bitmap source)
		{
			using(Locking src_locking = new Locking(source))
			{
				if(destination == null)
				{
					return src_locking.CreateCopy();						
				}
				else
				{
					try
					{
						src_locking.CopyBits(destination);
						return destination;
					}
					catch(Exception)
					{
						// On any copy failure the passed bitmap is disposed and a new one
						// returned, so callers must use the return value.
						destination.Dispose();
						return src_locking.CreateCopy();						
					}
				}
			}
		}
		public static Bitmap CreateCopyStatic(Bitmap bitmap)
		{
			using(Locking src_locking = new Locking(bitmap))
			{
				return src_locking.CreateCopy();						
			}
		}		
		protected virtual void Dispose(bool disposing)
		{
			if(disposing)
			{
				Disposing();
			}
			else
			{
				Disposing();
			}
		}
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

	}

	public class ImageProcessorManaged: System.IDisposable
	{

		public ImageProcessorManaged()
		{
		}

		~ImageProcessorManaged()
		{
			Dispose(false);
		}

		private void Disposing()
		{
		}

		protected virtual void Dispose(bool disposing)
		{
		}
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
