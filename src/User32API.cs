/*
 * Declares three user32.dll functions that test whether a window is minimized, restore it with
 * SW_RESTORE and bring it forward.
 */
using System;
using System.Runtime.InteropServices;

namespace Victoria
{
	public class User32API
	{
		public const int SW_RESTORE = 9;

		[DllImport("User32.dll")]
		public static extern bool SetForegroundWindow(IntPtr hWnd);

		[DllImport("User32.dll")]
		public static extern bool ShowWindow(IntPtr hWnd, Int32 nCmdShow);

		[DllImport("User32.dll")]
		public static extern bool IsIconic(IntPtr hWnd);
	}
}
