// Stand-in for the Daldatec Engine: only the members that the control library calls.
using System;
using System.Runtime.InteropServices;

namespace Daldatec.Engine
{
	/// <summary>
	/// Hands a drawable's frame to a DirectX or WPF surface.
	/// </summary>
	public static class DirectX
	{
		/// <summary>
		/// Copies the drawable's pixels row by row into buffer, whose rows are stride bytes apart;
		/// only the part that both sizes share is copied.
		/// </summary>
		public static void CopyPixels(Drawable drawable, IntPtr buffer, int width, int height, int stride)
		{
			int[] pixels = ((BitmapDrawable)drawable).Pixels;
			int columns = Math.Min(width, drawable.Width);
			int rows = Math.Min(height, drawable.Height);
			for (int y = 0; y < rows; y++)
				Marshal.Copy(pixels, y * drawable.Width, IntPtr.Add(buffer, y * stride), columns);
		}

		/// <summary>
		/// The stand-in has no Direct3D device, so a drawable has no surface: IntPtr.Zero.
		/// </summary>
		public static IntPtr GetDirect3DSurface9(Drawable drawable, int level, int face)
		{
			return IntPtr.Zero;
		}
	}
}
