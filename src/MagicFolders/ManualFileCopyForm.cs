/*
 * A small modal dialog that asks where one file should be copied or moved. It shows the source
 * path and lets the user type or browse for a target folder and type a target name, then closes
 * with OK or Cancel. Configure resets the result before each showing and keeps the earlier folder
 * and name unless the file changes. The two text boxes are public so the caller can read the
 * chosen folder and name after ShowDialog returns. Because KeyPreview is set, Enter and Escape are
 * caught at form level even while a text box has focus.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;

namespace MagicFolders
{
	public class ManualFileCopyForm : Form
	{
		public ManualFileCopyForm()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Prepares the dialog for one file. The path box is filled only when empty, so a folder
		/// typed in an earlier showing carries over to the next file. The file box gets the file's
		/// own name, unless the dialog is configured again for the same file.
		/// </summary>
		public void Configure(string sourcePath, string suggestedOutputPath, bool isMove)
		{
			// Clears the result left by the previous showing, so a stale OK is not read before the
			// user acts again.
			this.DialogResult = DialogResult.None;
			// The label still holds the last configured source path, or "?" on first use, so this
			// comparison has to happen before the label is overwritten.
			bool isOtherFile = this.labelSourceFile.Text != sourcePath;
			this.labelSourceFile.Text = sourcePath;
			this.buttonCopy.Text = (isMove ? "Move" : "Copy");
			if (string.IsNullOrEmpty(this.folderBrowserDialog.SelectedPath))
			{
				// An existing folder is used as it is; otherwise its parent is taken, so
				// "C:\out\a.txt" gives "C:\out".
				this.folderBrowserDialog.SelectedPath = (Directory.Exists(suggestedOutputPath) ? suggestedOutputPath : Path.GetDirectoryName(suggestedOutputPath));
			}
			if (string.IsNullOrEmpty(this.textBoxPath.Text))
			{
				this.textBoxPath.Text = this.folderBrowserDialog.SelectedPath;
			}
			if (string.IsNullOrEmpty(this.textBoxFile.Text) || isOtherFile)
			{
				this.textBoxFile.Text = Path.GetFileName(sourcePath);
			}
		}

		private void buttonCopy_Click(object sender, EventArgs e)
		{
			// Setting OK here makes ShowDialog return OK to the caller.
			this.DialogResult = DialogResult.OK;
			this.Close();
		}

		private void ManualFileCopyForm_Load(object sender, EventArgs e)
		{
		}

		private void buttonOpenFolder_Click(object sender, EventArgs e)
		{
			// The browser opens at its current SelectedPath; on Cancel the path box keeps its
			// text.
			if (this.folderBrowserDialog.ShowDialog(this) == DialogResult.OK)
			{
				this.textBoxPath.Text = this.folderBrowserDialog.SelectedPath;
			}
		}

		private void ManualFileCopyForm_KeyPress(object sender, KeyPressEventArgs e)
		{
			char keyChar = e.KeyChar;
			if (keyChar != '\n' && keyChar != '\r')
			{
				if (keyChar == '\u001b')
				{
					this.DialogResult = DialogResult.Cancel;
					this.Close();
				}
			}
			else
			{
				this.DialogResult = DialogResult.OK;
				this.Close();
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.labelPathTitle = new System.Windows.Forms.Label();
            this.labelFileTitle = new System.Windows.Forms.Label();
            this.textBoxPath = new System.Windows.Forms.TextBox();
            this.textBoxFile = new System.Windows.Forms.TextBox();
            this.buttonOpenFolder = new System.Windows.Forms.Button();
            this.labelSourceTitle = new System.Windows.Forms.Label();
            this.labelSourceFile = new System.Windows.Forms.Label();
            this.buttonCopy = new System.Windows.Forms.Button();
            this.folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 3;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 20.67901F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 79.32099F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 93F));
            this.tableLayoutPanel1.Controls.Add(this.labelPathTitle, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.labelFileTitle, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.textBoxPath, 1, 1);
            this.tableLayoutPanel1.Controls.Add(this.textBoxFile, 1, 2);
            this.tableLayoutPanel1.Controls.Add(this.buttonOpenFolder, 2, 1);
            this.tableLayoutPanel1.Controls.Add(this.labelSourceTitle, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.labelSourceFile, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this.buttonCopy, 2, 2);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.Padding = new System.Windows.Forms.Padding(6, 6, 6, 6);
            this.tableLayoutPanel1.RowCount = 3;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 33.33333F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 33.33333F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 33.33333F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(484, 91);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // labelPathTitle
            // 
            this.labelPathTitle.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.labelPathTitle.AutoSize = true;
            this.labelPathTitle.Location = new System.Drawing.Point(9, 38);
            this.labelPathTitle.Name = "labelPathTitle";
            this.labelPathTitle.Size = new System.Drawing.Size(32, 13);
            this.labelPathTitle.TabIndex = 2;
            this.labelPathTitle.Text = "Path:";
            // 
            // labelFileTitle
            // 
            this.labelFileTitle.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.labelFileTitle.AutoSize = true;
            this.labelFileTitle.Location = new System.Drawing.Point(9, 65);
            this.labelFileTitle.Name = "labelFileTitle";
            this.labelFileTitle.Size = new System.Drawing.Size(26, 13);
            this.labelFileTitle.TabIndex = 5;
            this.labelFileTitle.Text = "File:";
            // 
            // textBoxPath
            // 
            this.textBoxPath.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.textBoxPath.Location = new System.Drawing.Point(87, 35);
            this.textBoxPath.Name = "textBoxPath";
            this.textBoxPath.Size = new System.Drawing.Size(294, 20);
            this.textBoxPath.TabIndex = 3;
            // 
            // textBoxFile
            // 
            this.textBoxFile.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.textBoxFile.Location = new System.Drawing.Point(87, 61);
            this.textBoxFile.Name = "textBoxFile";
            this.textBoxFile.Size = new System.Drawing.Size(294, 20);
            this.textBoxFile.TabIndex = 6;
            // 
            // buttonOpenFolder
            // 
            this.buttonOpenFolder.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.buttonOpenFolder.Location = new System.Drawing.Point(387, 35);
            this.buttonOpenFolder.Name = "buttonOpenFolder";
            this.buttonOpenFolder.Size = new System.Drawing.Size(88, 20);
            this.buttonOpenFolder.TabIndex = 4;
            this.buttonOpenFolder.Text = "Select";
            this.buttonOpenFolder.UseVisualStyleBackColor = true;
            this.buttonOpenFolder.Click += new System.EventHandler(this.buttonOpenFolder_Click);
            // 
            // labelSourceTitle
            // 
            this.labelSourceTitle.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.labelSourceTitle.AutoSize = true;
            this.labelSourceTitle.Location = new System.Drawing.Point(9, 12);
            this.labelSourceTitle.Name = "labelSourceTitle";
            this.labelSourceTitle.Size = new System.Drawing.Size(64, 13);
            this.labelSourceTitle.TabIndex = 0;
            this.labelSourceTitle.Text = "File to copy:";
            // 
            // labelSourceFile
            // 
            this.labelSourceFile.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.labelSourceFile.AutoSize = true;
            this.tableLayoutPanel1.SetColumnSpan(this.labelSourceFile, 2);
            this.labelSourceFile.Location = new System.Drawing.Point(87, 12);
            this.labelSourceFile.Name = "labelSourceFile";
            this.labelSourceFile.Size = new System.Drawing.Size(13, 13);
            this.labelSourceFile.TabIndex = 1;
            this.labelSourceFile.Text = "?";
            // 
            // buttonCopy
            // 
            this.buttonCopy.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.buttonCopy.Location = new System.Drawing.Point(387, 61);
            this.buttonCopy.Name = "buttonCopy";
            this.buttonCopy.Size = new System.Drawing.Size(88, 21);
            this.buttonCopy.TabIndex = 7;
            this.buttonCopy.Text = "Copy";
            this.buttonCopy.UseVisualStyleBackColor = true;
            this.buttonCopy.Click += new System.EventHandler(this.buttonCopy_Click);
            // 
            // folderBrowserDialog
            // 
            this.folderBrowserDialog.RootFolder = System.Environment.SpecialFolder.MyComputer;
            // 
            // ManualFileCopyForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(484, 91);
            this.Controls.Add(this.tableLayoutPanel1);
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ManualFileCopyForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Magic Folder Manual Copy";
            this.Load += new System.EventHandler(this.ManualFileCopyForm_Load);
            this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.ManualFileCopyForm_KeyPress);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
		}

		private IContainer components;

		private global::System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;

		private global::System.Windows.Forms.Label labelPathTitle;

		private global::System.Windows.Forms.Label labelFileTitle;

		private global::System.Windows.Forms.Button buttonOpenFolder;

		/// <summary>
		/// Public so the caller can combine this folder with textBoxFile's name once the dialog has
		/// closed.
		/// </summary>
		public global::System.Windows.Forms.TextBox textBoxPath;

		public global::System.Windows.Forms.TextBox textBoxFile;

		private global::System.Windows.Forms.Label labelSourceTitle;

		private global::System.Windows.Forms.Label labelSourceFile;

		private global::System.Windows.Forms.Button buttonCopy;

		private global::System.Windows.Forms.FolderBrowserDialog folderBrowserDialog;
	}
}
