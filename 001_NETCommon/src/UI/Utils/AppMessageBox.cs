using System.Windows.Forms;

namespace NETCommon.UI.Utils
{
    /// <summary>
    /// Message boxes titled with the application's caption (set by NETApplication.Init).
    /// </summary>
    public static class AppMessageBox
    {
        public static string Caption { get; set; } = "";

        public static void DisplayError(string message)
        {
            MessageBox.Show(message, Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
