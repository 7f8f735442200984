/*
 * Builds a fixed-size dialog in code that collects a folder path, filled from the caller's initial
 * folder, by typing or from a folder browser. OK is enabled only while the trimmed text is
 * non-empty. The caller reads Folder after ShowDialog returns OK, and Enter and Escape work
 * through the accept and cancel buttons.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using NETCommon.UI.Utils;

namespace NETCommon.UI.Forms
{
    /// <summary>
    /// First-run dialog asking for the folder that holds the configuration files. OK is enabled
    /// once a folder is typed or browsed.
    /// </summary>
    public class ConfigFolderForm : Form
    {
        TextBox folderTextBox = new TextBox();

        public ConfigFolderForm(string initialFolder)
        {
            Text = String.IsNullOrEmpty(AppMessageBox.Caption) ? "Configuration folder" : AppMessageBox.Caption;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            ClientSize = new Size(420, 100);

            Label label = new Label { Text = "Folder for the configuration files:", Location = new Point(10, 10), AutoSize = true };
            folderTextBox.SetBounds(10, 32, 315, 22);
            Button browseButton = new Button { Text = "Browse...", Location = new Point(335, 30) };
            Button okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(255, 66) };
            Button cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(335, 66) };

            // The check uses the trimmed text, so a value of only spaces keeps OK disabled.
            folderTextBox.TextChanged += (s, e) => okButton.Enabled = Folder != "";
            browseButton.Click += (s, e) =>
            {
                // The browser starts at the typed folder; on Cancel the text is left as it was.
                using (FolderBrowserDialog dialog = new FolderBrowserDialog { SelectedPath = Folder })
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        folderTextBox.Text = dialog.SelectedPath;
                    }
                }
            };

            Controls.AddRange(new Control[] { label, folderTextBox, browseButton, okButton, cancelButton });
            AcceptButton = okButton;
            CancelButton = cancelButton;
            // When the initial folder is null or empty the text does not change and TextChanged
            // does not fire, so OK's state is also set explicitly on the next line.
            folderTextBox.Text = initialFolder ?? "";
            okButton.Enabled = Folder != "";
        }

        public string Folder
        {
            get { return folderTextBox.Text.Trim(); }
        }
    }
}
