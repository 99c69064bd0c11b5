/*
 * Wraps shell32's SHGetSpecialFolderPath so a CSIDL folder id, such as the constants below, can be
 * turned into a path.
 */
using System;
using System.Runtime.InteropServices;

namespace LandaRia.Utility
{
	public class SystemFolders
	{
		public const int CSIDL_MYMUSIC = 0x0d;
		public const int CSIDL_MYVIDEO = 0x0e;
		public const int CSIDL_MYPICTURES = 0x27;
		public const int CSIDL_COMMON_MUSIC = 53;
		public const int CSIDL_COMMON_PICTURES = 54;
		public const int CSIDL_COMMON_VIDEO = 55;
		public const int CSIDL_PROGRAM_FILES = 0x26;
		public const int CSIDL_APPDATA = 0x1a;
		[DllImport("shell32.dll")]
		static extern bool SHGetSpecialFolderPath(
			IntPtr hwndOwner,
			[Out] System.Text.StringBuilder lpszPath,
			int nFolder,
			bool fCreate);

		/// <summary>
		/// Uses a 1024-character buffer and passes false for fCreate, so a missing folder is not
		/// created.
		/// </summary>
		public static string GetDirectory(int nFolder)
		{
			System.Text.StringBuilder path = new System.Text.StringBuilder(1024);
			SHGetSpecialFolderPath(IntPtr.Zero, path, nFolder, false);
			return path.ToString();
		}
	}
}
