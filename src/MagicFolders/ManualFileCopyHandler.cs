using System;
using System.IO;
using System.Windows.Forms;

namespace MagicFolders
{
	internal class ManualFileCopyHandler
	{
		/// <summary>
		/// Returns an empty string on success, otherwise the exception message, the cancel text or the missing path or file name text.
		/// </summary>
		public string CopyFile(string sourcePath)
		{
			string errorMessage = string.Empty;
			// The dialog is skipped only when both boxes are filled and it closed less than 2
			// seconds ago. For example, if it closed at 10:00:00, a call at 10:00:01 reuses the
			// same folder, under the name that Configure gave this file.
			if (string.IsNullOrWhiteSpace(this.Dialog.textBoxPath.Text) || string.IsNullOrWhiteSpace(this.Dialog.textBoxFile.Text) || this.TimeLastShowWindow.AddSeconds(2.0) < DateTime.Now)
			{
				this.Dialog.DialogResult = DialogResult.None;
				// Pushing the time a day ahead keeps the 2-second test false while the dialog is
				// open, so a call made during that time does not open it again.
				this.TimeLastShowWindow = DateTime.Now.AddDays(1.0);
				// ShowDialog throws if the form is already visible.
				this.Dialog.Visible = false;
				DialogResult dialogResult = this.Dialog.ShowDialog();
				this.TimeLastShowWindow = DateTime.Now;
				if (dialogResult != DialogResult.OK)
				{
					return "Copy/move canceled by user";
				}
			}
			if (!string.IsNullOrWhiteSpace(this.Dialog.textBoxPath.Text) && !string.IsNullOrWhiteSpace(this.Dialog.textBoxFile.Text))
			{
				string targetPath = Path.Combine(this.Dialog.textBoxPath.Text, this.Dialog.textBoxFile.Text);
				if (File.Exists(targetPath) && MessageBox.Show("Overwrite existing file?", "Magic Folder", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
				{
					return "Copy/move canceled by user";
				}
				try
				{
					// Overwrite is allowed because an existing target was confirmed above.
					File.Copy(sourcePath, targetPath, true);
				}
				catch (Exception ex)
				{
					errorMessage = ex.Message;
				}
			}
			else
			{
				errorMessage = "No target path or file name given";
			}
			return errorMessage;
		}

		public DateTime TimeLastShowWindow { get; private set; } = DateTime.MinValue;

		public ManualFileCopyForm Dialog = new ManualFileCopyForm();
    }
}
