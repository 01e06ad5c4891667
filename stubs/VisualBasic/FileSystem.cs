// Stand-in for Microsoft.VisualBasic.FileIO (the .NET Framework's Microsoft.VisualBasic assembly, missing from
// Debian's Mono). Only what VALMELIN calls: FileSystem.DeleteDirectory. There is no recycle bin here, so a
// directory sent to it is deleted with its contents.
using System.IO;

namespace Microsoft.VisualBasic.FileIO
{
	public enum UIOption { OnlyErrorDialogs = 2, AllDialogs = 3 }

	public enum RecycleOption { DeletePermanently = 2, SendToRecycleBin = 3 }

	public static class FileSystem
	{
		public static void DeleteDirectory(string directory, UIOption showUI, RecycleOption recycle)
		{
			Directory.Delete(directory, true);
		}
	}
}
