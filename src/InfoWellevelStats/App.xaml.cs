using Victoria;
using System.Windows;

namespace InfoWellevelStats
{
	public partial class App : Application
	{
		private Main main = new Main();
		[System.STAThreadAttribute()]
		[System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "6.0.3.0")]
		public static void Main() {
			App app = new App();
			app.Run();
		}
	}
}
