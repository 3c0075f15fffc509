using System.Windows.Forms;

namespace LanvaTiaUI
{
    public static class UiProxy
    {
		/// <summary>
		/// Runs the program's main window on the calling thread until it is closed.
		/// </summary>
		public static void RunUi()
		{
			Application.Run(new Form { Text = "LanvaTia" });
		}
    }
}
