/*
 * Declares the shell's SHFileOperation call with just the delete operation and the allow-undo
 * flag, plus the matching Unicode structure; together those flags send files to the Recycle Bin.
 */
using System;
using System.Runtime.InteropServices;

namespace VALMELIN
{
	public class ShellFile
	{
		[DllImport("shell32.dll", EntryPoint = "SHFileOperation", CharSet = CharSet.Unicode)] public static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

		public enum FOFunc: uint
		{
			FO_DELETE = 0x0003
		}
		public enum FOFlags: ushort
		{
			FOF_ALLOWUNDO = 0x0040
		}
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct SHFILEOPSTRUCT
		{
			public IntPtr hwnd;
			public FOFunc wFunc;
			public string pFrom;	// NUL区切り、末尾はNUL二つ (UTF-8だと最初のNULで切れるのでUnicode)
			public string pTo;
			public FOFlags fFlags;
			/// <summary>
			/// Set by the call when the user cancels the operation.
			/// </summary>
			public bool fAnyOperationsAborted;
			public IntPtr hNameMappings;
			public string lpszProgressTitle;
		}
	}
}
