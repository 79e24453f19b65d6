using System;
using System.Runtime.InteropServices;

namespace CefTools.Utils
{
	public class Win32
	{
		// Import SetForegroundWindow
		[DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
		public static extern bool SetForegroundWindow(IntPtr hWnd);

		// Import GetCurrentThreadId
		[DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
		static extern int GetCurrentThreadId();

		// Import GetWindowThreadProcessId
		[DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
		static extern int GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

		// Import AttachThreadInput
		[DllImport("user32.dll", EntryPoint = "AttachThreadInput")]
		static extern bool AttachThreadInput(int idAttach, int idAttachTo, bool fAttach);

		// Import GetForegroundWindow
		[DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
		static extern IntPtr GetForegroundWindow();

		/// <summary>
		/// Force the Handle window to front, we use it when sending the Property window
		/// </summary>
		/// <param name="handle"></param>
		public static void ForceToFront(IntPtr handle)
		{
			int appThread = GetCurrentThreadId();
			int foregroundThread;

			// Thread that owns the current foreground window; the process id is discarded.
			foregroundThread = GetWindowThreadProcessId(GetForegroundWindow(), out _);

			// Windows can refuse SetForegroundWindow from a thread that does not own foreground
			// input. Briefly attaching the two input queues lets the call succeed, and they are
			// detached right after.
			if (appThread != foregroundThread)
			{
				AttachThreadInput(appThread, foregroundThread, true);
				SetForegroundWindow(handle);
				AttachThreadInput(appThread, foregroundThread, false);				
			}
			else
			{
				// This thread already owns the foreground, so no attach is needed.
				SetForegroundWindow(handle);
			}
		}
	}
}
