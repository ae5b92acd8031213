/*
 * Shows a window that lists file downloads, one table row per download, with a name label, a
 * progress bar, a cancel/done button and a button that opens the file's folder. Download builds
 * the row's controls and appends them through addControlsToTable. It then wires progress updates
 * to the bar and starts an asynchronous WebClient download. The shared counter rowCount tracks the
 * next free row, and rows are only ever appended.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace SELBEVAN.WindowsForms
{
    public class frmDownloader : Form
    {
        private TableLayoutPanel tblMain;
        /// <summary>
        /// Index of the next free table row; it starts at 0 because the designer creates one empty
        /// row, which the first download fills.
        /// </summary>
        private int rowCount = 0;

        ///<summary>
        ///Required designer variable.
        ///</summary>
        private IContainer components = null;

        public frmDownloader()
        {
            InitializeComponent();
        }

        private Button getBaseButton()
        {
            Button button = new Button()
            {
                Anchor = AnchorStyles.None,
                Size = new Size(24, 24),
                TabIndex = 1,
                UseVisualStyleBackColor = true
            };

            return button;
        }

        private Button getBrowse(string fileName)
        {
            Button button = getBaseButton();
            button.Image = global::WindowsForms.Images.Browse1;
            // Each row captures its own file path, and clicking opens the directory that holds
            // that file.
            button.Click += (sender, args) => Process.Start(Path.GetDirectoryName(fileName));

            return button;
        }

        private Button getStatusButton(WebClient downer, string fileName)
        {
            Button button = getBaseButton();
            button.Image = global::WindowsForms.Images.btnClose1;
            button.Click += (sender, args) =>
            {
                // After the download has ended a click does nothing; while it runs, the click
                // cancels it and disables the button so it can't be pressed again.
                if (downer.IsBusy)
                {
                    downer.CancelAsync();
                    button.Enabled = false;
                }
            };
            // The done image is set only when the file finished; a cancelled or failed download
            // keeps the close image.
            downer.DownloadFileCompleted += (sender, args) => { if (args.Error == null && !args.Cancelled) button.Image = global::WindowsForms.Images.btnDone; };

            return button;
        }

        private ProgressBar getProgressBar()
        {
            ProgressBar pgb = new ProgressBar()
            {
                Value = 0,
                Maximum = 100,
                Dock = DockStyle.Fill
            };
            return pgb;
        }

        private Label getLabel()
        {
            Label lbl = new Label()
            {
                Anchor = AnchorStyles.Left,
                AutoSize = true
            };
            return lbl;
        }

        private void addControlsToTable(Label lbl, ProgressBar pgb, Button stsButton, Button browse)
        {
            // Example: the designer row count is 1, so the first call (rowCount 0) reuses row 0.
            // The second call (rowCount 1) adds a 30-pixel row and grows the panel by 30.
            if (rowCount >= tblMain.RowCount)
            {
                tblMain.RowCount = tblMain.RowCount + 1;
                tblMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
                tblMain.Size = new Size(452, tblMain.Height + 30);
            }

            tblMain.Controls.Add(lbl, 0, rowCount);
            tblMain.Controls.Add(pgb, 1, rowCount);
            tblMain.Controls.Add(stsButton, 2, rowCount);
            tblMain.Controls.Add(browse, 3, rowCount);
            rowCount = rowCount + 1;
        }

        ///<summary>
        ///Clean up any resources being used.
        ///</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        public void Download(string fileName, string url)
        {
            this.Download(new WebClient(), fileName, url);
        }

        public void Download(WebClient downer, string fileName, string url)
        {
            ProgressBar pgb = getProgressBar();
            Label lbl = getLabel();
            lbl.Text = Path.GetFileName(fileName);

            // The row is built before the download starts, so the completion handler is already
            // attached when DownloadFileAsync runs.
            addControlsToTable(lbl, pgb, getStatusButton(downer, fileName), getBrowse(fileName));

            downer.DownloadProgressChanged += (sender, args) => { pgb.Value = args.ProgressPercentage; };
            // A malformed url makes the Uri constructor throw here, after the row has already been
            // added.
            downer.DownloadFileAsync(new Uri(url), fileName);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmDownloader));
            tblMain = new TableLayoutPanel();
            this.SuspendLayout();
            tblMain.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            tblMain.ColumnCount = 4;
            tblMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tblMain.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 156f));
            tblMain.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40f));
            tblMain.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40f));
            tblMain.Location = new Point(2, 2);
            tblMain.Name = "tblMain";
            tblMain.RowCount = 1;
            tblMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 20f));
            tblMain.Size = new System.Drawing.Size(473, 30);
            tblMain.TabIndex = 0;
            this.AutoScaleDimensions = new SizeF(6f, 13f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(508, 215);
            this.Controls.Add(tblMain);
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.Name = "frmDownloader";
            this.Text = "Downloads";
            this.ResumeLayout(false);
        }
    }
}
