using System.IO;
using Xunit;

namespace VALMELIN.Tests
{
	public class MainJobTests
	{
		[Fact]
		public void FirstStartMakesUserFolderAndShowsFirstDiary()
		{
			var win = TestEnv.StartMain("start");
			string user = PrefTool.path_dir_user;
			Assert.True(File.Exists(Path.Combine(user, "define.XML")));
			Assert.True(File.Exists(Path.Combine(user, "data", "VALMELIN.DB")));
			Assert.Contains("pn1", File.ReadAllText(Path.Combine(user, "temp.html")));
			win.Close();
			Assert.True(File.Exists(Path.Combine(user, "VALMELIN.XML")));
		}
	}
}
