/*
 * Shows a window with a read-only grid of MagicFolder items bound to a BindingList, plus a
 * right-click menu of process priority choices. The constructor builds the controls, binds the
 * list to the grid and maps each menu item to a ProcessPriorityClass, with null for Default and
 * Auto. On load the IniFile is read again and the list is emptied. WriteConfigurationFile walks
 * the grid rows and then writes the IniFile. Each menu item's click handler passes a fixed
 * priority and UpdateMode to SetPriorityForCurrentRow.
 */
using IncludeDotNet;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows.Forms;
using static MagicFolders.MagicFolder;
using System.Drawing;

namespace MagicFolders
{
    public class FormConfig : Form
    {
        private IContainer components;

        /// <summary>
        /// Configuration supplied by the caller; it is read again on each load and written by
        /// WriteConfigurationFile.
        /// </summary>
        private readonly IniFile _config;
        private DataGridView dataGridViewProcesses;
        private ContextMenuStrip contextMenuStripRoot;
        private ToolStripMenuItem ToolStripMenuItemDefault;
        private ToolStripMenuItem highToolStripMenuItem;
        private ToolStripMenuItem aboveMediumToolStripMenuItem;
        private ToolStripMenuItem mediumToolStripMenuItem;
        private ToolStripMenuItem belowMediumToolStripMenuItem;
        private ToolStripMenuItem idleToolStripMenuItem;
        private ToolStripMenuItem autoToolStripMenuItem;
        private readonly BindingList<MagicFolder> _folders;
        private DataGridViewImageColumn ColumnStatus;
        private DataGridViewTextBoxColumn ColumnName;
        private DataGridViewTextBoxColumn ColumnPriority;

        public SysTrayApp ParentSystrayApplication { get; set; }

        /// <summary>
        /// Lookup from menu item to priority; Default and Auto hold null instead of a priority
        /// class.
        /// </summary>
        readonly Dictionary<ToolStripMenuItem, ProcessPriorityClass?> _menuMeanings;

        public FormConfig(IniFile mainConfiguration)
        {
            InitializeComponent();
            _config = mainConfiguration;
            _folders = new BindingList<MagicFolder>();

            // The columns come from InitializeComponent and are bound by DataPropertyName to
            // StatusIcon, Name and Priority; turning this off keeps the grid from adding columns
            // for the item's other public properties.
            dataGridViewProcesses.AutoGenerateColumns = false;

            dataGridViewProcesses.DataSource = _folders;
            _menuMeanings = new Dictionary<ToolStripMenuItem, ProcessPriorityClass?>
            {
                { ToolStripMenuItemDefault, null },
                { autoToolStripMenuItem, null },
                { idleToolStripMenuItem, ProcessPriorityClass.Idle },
                { belowMediumToolStripMenuItem, ProcessPriorityClass.BelowNormal },
                { mediumToolStripMenuItem, ProcessPriorityClass.Normal },
                { aboveMediumToolStripMenuItem, ProcessPriorityClass.AboveNormal },
                { highToolStripMenuItem, ProcessPriorityClass.High }
            };
        }


        /// <summary>
        /// Rereads the configuration file and empties the list, so the grid starts with no rows.
        /// </summary>
        private void FormConfig_Load(object sender, EventArgs e)
        {
            _config.Read();

            SuspendLayout();
            _folders.Clear();
            ResumeLayout();
        }

        /// <summary>
        /// Rows with a null DataBoundItem are skipped; the file is written after the loop even when
        /// the grid has no rows.
        /// </summary>
        private void WriteConfigurationFile()
        {
            foreach (DataGridViewRow row in dataGridViewProcesses.Rows)
            {
                var item = (MagicFolder)row.DataBoundItem;
                if (item == null)
                    continue;
            }

            _config.Write();
        }

        private void SetPriorityForCurrentRow(ProcessPriorityClass priority, UpdateMode mode)
        {
           
        }

        /// <summary>
        /// Passes Normal with UpdateMode.None, while the lookup table maps this item to null.
        /// </summary>
        private void ToolStripMenuItemDefault_Click(object sender, EventArgs e)
            => SetPriorityForCurrentRow(ProcessPriorityClass.Normal, UpdateMode.None);

        private void autoToolStripMenuItem_Click(object sender, EventArgs e)
            => SetPriorityForCurrentRow(ProcessPriorityClass.BelowNormal, UpdateMode.Auto);

        /// <summary>
        /// Handler of the item labelled Lowest; it passes Idle as a fixed value.
        /// </summary>
        private void lowToolStripMenuItem_Click(object sender, EventArgs e)
            => SetPriorityForCurrentRow(ProcessPriorityClass.Idle, UpdateMode.FixedValue);

        private void belowMediumToolStripMenuItem_Click(object sender, EventArgs e)
            => SetPriorityForCurrentRow(ProcessPriorityClass.BelowNormal, UpdateMode.FixedValue);

        private void mediumToolStripMenuItem_Click(object sender, EventArgs e)
            => SetPriorityForCurrentRow(ProcessPriorityClass.Normal, UpdateMode.FixedValue);

        private void aboveMediumToolStripMenuItem_Click(object sender, EventArgs e)
            => SetPriorityForCurrentRow(ProcessPriorityClass.AboveNormal, UpdateMode.FixedValue);

        private void highToolStripMenuItem_Click(object sender, EventArgs e)
            => SetPriorityForCurrentRow(ProcessPriorityClass.High, UpdateMode.FixedValue);

        /// <summary>
        /// Returns early unless exactly one row with a bound item is selected; with MultiSelect
        /// off, the count is zero or one.
        /// </summary>
        private void contextMenuStripRoot_Opening(object sender, CancelEventArgs e)
        {
            if (dataGridViewProcesses.SelectedRows.Count != 1)
                return;

            var row = (MagicFolder)dataGridViewProcesses.SelectedRows[0].DataBoundItem;
            if (row == null)
                return;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The grid is read-only, single-select and full-row, with no user add or delete, so rows
        /// change only through the bound list; StartPosition Manual places the form at its Location
        /// rather than centring it.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            DataGridViewCellStyle dataGridViewCellStyle10 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle11 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle12 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle13 = new DataGridViewCellStyle();
            dataGridViewProcesses = new DataGridView();
            contextMenuStripRoot = new ContextMenuStrip(components);
            ToolStripMenuItemDefault = new ToolStripMenuItem();
            autoToolStripMenuItem = new ToolStripMenuItem();
            highToolStripMenuItem = new ToolStripMenuItem();
            aboveMediumToolStripMenuItem = new ToolStripMenuItem();
            mediumToolStripMenuItem = new ToolStripMenuItem();
            belowMediumToolStripMenuItem = new ToolStripMenuItem();
            idleToolStripMenuItem = new ToolStripMenuItem();
            ColumnStatus = new DataGridViewImageColumn();
            ColumnName = new DataGridViewTextBoxColumn();
            ColumnPriority = new DataGridViewTextBoxColumn();
            ((System.ComponentModel.ISupportInitialize)dataGridViewProcesses).BeginInit();
            contextMenuStripRoot.SuspendLayout();
            SuspendLayout();
            // 
            // dataGridViewProcesses
            // 
            dataGridViewProcesses.AllowUserToAddRows = false;
            dataGridViewProcesses.AllowUserToDeleteRows = false;
            dataGridViewProcesses.AllowUserToResizeRows = false;
            dataGridViewProcesses.BackgroundColor = Color.Black;
            dataGridViewCellStyle10.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle10.BackColor = SystemColors.Control;
            dataGridViewCellStyle10.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            dataGridViewCellStyle10.ForeColor = SystemColors.WindowText;
            dataGridViewCellStyle10.Padding = new Padding(0, 3, 0, 3);
            dataGridViewCellStyle10.SelectionBackColor = SystemColors.Highlight;
            dataGridViewCellStyle10.SelectionForeColor = SystemColors.HighlightText;
            dataGridViewCellStyle10.WrapMode = DataGridViewTriState.True;
            dataGridViewProcesses.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle10;
            dataGridViewProcesses.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridViewProcesses.Columns.AddRange(new DataGridViewColumn[] { ColumnStatus, ColumnName, ColumnPriority });
            dataGridViewProcesses.ContextMenuStrip = contextMenuStripRoot;
            dataGridViewCellStyle11.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle11.BackColor = Color.FromArgb(32, 32, 32);
            dataGridViewCellStyle11.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            dataGridViewCellStyle11.ForeColor = Color.FromArgb(224, 244, 224);
            dataGridViewCellStyle11.SelectionBackColor = Color.FromArgb(64, 64, 64);
            dataGridViewCellStyle11.SelectionForeColor = Color.White;
            dataGridViewCellStyle11.WrapMode = DataGridViewTriState.False;
            dataGridViewProcesses.DefaultCellStyle = dataGridViewCellStyle11;
            dataGridViewProcesses.Dock = DockStyle.Fill;
            dataGridViewProcesses.GridColor = Color.Black;
            dataGridViewProcesses.Location = new Point(0, 0);
            dataGridViewProcesses.Margin = new Padding(0);
            dataGridViewProcesses.MultiSelect = false;
            dataGridViewProcesses.Name = "dataGridViewProcesses";
            dataGridViewProcesses.ReadOnly = true;
            dataGridViewProcesses.RowHeadersVisible = false;
            dataGridViewProcesses.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dataGridViewProcesses.Size = new Size(337, 542);
            dataGridViewProcesses.TabIndex = 0;
            // 
            // contextMenuStripRoot
            // 
            contextMenuStripRoot.Items.AddRange(new ToolStripItem[] { ToolStripMenuItemDefault, autoToolStripMenuItem, highToolStripMenuItem, aboveMediumToolStripMenuItem, mediumToolStripMenuItem, belowMediumToolStripMenuItem, idleToolStripMenuItem });
            contextMenuStripRoot.Name = "contextMenuStripRoot";
            contextMenuStripRoot.Size = new Size(157, 158);
            contextMenuStripRoot.Opening += contextMenuStripRoot_Opening;
            // 
            // ToolStripMenuItemDefault
            // 
            ToolStripMenuItemDefault.Name = "ToolStripMenuItemDefault";
            ToolStripMenuItemDefault.Size = new Size(156, 22);
            ToolStripMenuItemDefault.Text = "Default";
            ToolStripMenuItemDefault.Click += ToolStripMenuItemDefault_Click;
            // 
            // autoToolStripMenuItem
            // 
            autoToolStripMenuItem.Name = "autoToolStripMenuItem";
            autoToolStripMenuItem.Size = new Size(156, 22);
            autoToolStripMenuItem.Text = "Auto";
            autoToolStripMenuItem.Click += autoToolStripMenuItem_Click;
            // 
            // highToolStripMenuItem
            // 
            highToolStripMenuItem.Name = "highToolStripMenuItem";
            highToolStripMenuItem.Size = new Size(156, 22);
            highToolStripMenuItem.Text = "High";
            highToolStripMenuItem.Click += highToolStripMenuItem_Click;
            // 
            // aboveMediumToolStripMenuItem
            // 
            aboveMediumToolStripMenuItem.Name = "aboveMediumToolStripMenuItem";
            aboveMediumToolStripMenuItem.Size = new Size(156, 22);
            aboveMediumToolStripMenuItem.Text = "Above medium";
            aboveMediumToolStripMenuItem.Click += aboveMediumToolStripMenuItem_Click;
            // 
            // mediumToolStripMenuItem
            // 
            mediumToolStripMenuItem.Name = "mediumToolStripMenuItem";
            mediumToolStripMenuItem.Size = new Size(156, 22);
            mediumToolStripMenuItem.Text = "Medium";
            mediumToolStripMenuItem.Click += mediumToolStripMenuItem_Click;
            // 
            // belowMediumToolStripMenuItem
            // 
            belowMediumToolStripMenuItem.Name = "belowMediumToolStripMenuItem";
            belowMediumToolStripMenuItem.Size = new Size(156, 22);
            belowMediumToolStripMenuItem.Text = "Below medium";
            belowMediumToolStripMenuItem.Click += belowMediumToolStripMenuItem_Click;
            // 
            // idleToolStripMenuItem
            // 
            idleToolStripMenuItem.Name = "idleToolStripMenuItem";
            idleToolStripMenuItem.Size = new Size(156, 22);
            idleToolStripMenuItem.Text = "Lowest";
            idleToolStripMenuItem.Click += lowToolStripMenuItem_Click;
            // 
            // ColumnStatus
            // 
            ColumnStatus.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            ColumnStatus.DataPropertyName = "StatusIcon";
            ColumnStatus.FillWeight = 26F;
            ColumnStatus.HeaderText = "";
            ColumnStatus.MinimumWidth = 26;
            ColumnStatus.Name = "ColumnStatus";
            ColumnStatus.ReadOnly = true;
            ColumnStatus.Width = 26;
            // 
            // ColumnName
            // 
            ColumnName.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            ColumnName.DataPropertyName = "Name";
            dataGridViewCellStyle12.Alignment = DataGridViewContentAlignment.MiddleLeft;
            ColumnName.DefaultCellStyle = dataGridViewCellStyle12;
            ColumnName.HeaderText = "Process";
            ColumnName.MinimumWidth = 50;
            ColumnName.Name = "ColumnName";
            ColumnName.ReadOnly = true;
            // 
            // ColumnPriority
            // 
            ColumnPriority.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            ColumnPriority.DataPropertyName = "Priority";
            dataGridViewCellStyle13.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle13.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            ColumnPriority.DefaultCellStyle = dataGridViewCellStyle13;
            ColumnPriority.HeaderText = "Priority";
            ColumnPriority.MinimumWidth = 25;
            ColumnPriority.Name = "ColumnPriority";
            ColumnPriority.ReadOnly = true;
            ColumnPriority.Width = 63;
            // 
            // FormConfig
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.Black;
            ClientSize = new Size(337, 542);
            Controls.Add(dataGridViewProcesses);
            ForeColor = Color.FromArgb(224, 244, 224);
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new Size(100, 100);
            Name = "FormConfig";
            StartPosition = FormStartPosition.Manual;
            Text = "PriorityWatchDog";
            Load += FormConfig_Load;
            ((System.ComponentModel.ISupportInitialize)dataGridViewProcesses).EndInit();
            contextMenuStripRoot.ResumeLayout(false);
            ResumeLayout(false);
        }

        /// <summary>
        /// Sent with the priority by the menu handlers: None for Default, Auto for Auto, and
        /// FixedValue for the five named levels.
        /// </summary>
        public enum UpdateMode
        {
            None,
            FixedValue,
            Auto
        }
    }
}
