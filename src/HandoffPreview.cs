/*
 * The modal preview of a case for a technician. It lists what the ZIP will contain and shows each
 * file's text, then saves the ZIP after a file dialog and the OneDrive prompt. A saved ZIP closes
 * the window with OK; a failed save says why and leaves the window open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace RenveZa
{
    internal sealed class HandoffPreview : Form
    {
        private readonly CaseHandoff handoff;
        /// <summary>
        /// Stays empty until a wrong extension or a failed save puts its reason here. It shares its
        /// row with nothing else.
        /// </summary>
        private readonly Label status = new Label { Name = "handoffStatus", Dock = DockStyle.Fill, AutoSize = true, Margin = new Padding(3, 6, 3, 6) };

        /// <summary>
        /// Builds a four-row layout: intro, the stretching preview, the status line and the
        /// buttons.
        /// </summary>
        internal HandoffPreview(CaseHandoff handoff)
        {
            this.handoff = handoff;
            Name = "handoffPreview"; Text = "Save for a technician"; StartPosition = FormStartPosition.CenterParent;
            Size = new Size(720, 560); MinimumSize = new Size(480, 380); BackColor = HomeStyle.Paper; ForeColor = HomeStyle.Ink;
            ShowInTaskbar = false; MinimizeBox = false; Font = SystemFonts.MessageBoxFont;
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(12) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var names = new List<string>();
            var preview = new TextBox { Name = "handoffContents", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill };
            var text = new System.Text.StringBuilder();
            foreach (KeyValuePair<string, string> file in handoff.Files)
            {
                names.Add(file.Key);
                // CRLF is first reduced to LF and then every LF is widened to Environment.NewLine.
                // This way text that already has CRLF does not end up with a doubled CR, and a
                // lone LF still breaks lines in the multiline TextBox.
                text.AppendLine("----- " + file.Key + " -----").AppendLine(file.Value.Replace("\r\n", "\n").Replace("\n", Environment.NewLine)).AppendLine();
            }
            preview.Text = text.ToString();
            // The file names come from handoff.Files, so the sentence reads "summary.txt and
            // evidence.json".
            Label intro = HomeStyle.Label((handoff.Example ? "Fictional example. " : "") + "The ZIP will contain " + string.Join(" and ", names)
                + ". Nothing is sent anywhere: you choose where to save it and whom to give it to.", HomeStyle.Small, HomeStyle.Ink);
            intro.AutoSize = true; intro.Dock = DockStyle.Fill; intro.Margin = new Padding(3, 3, 3, 8);
            layout.Controls.Add(intro, 0, 0);
            layout.Controls.Add(preview, 0, 1);
            layout.Controls.Add(status, 0, 2);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            Button save = HomeStyle.Action("handoffSave", "Save ZIP...", true), close = HomeStyle.Action("handoffClose", "Close", false);
            foreach (Button b in new[] { save, close }) { b.AutoSize = true; b.Padding = new Padding(10, 4, 10, 4); }
            // Close and Esc end the dialog with Cancel. Save has no DialogResult of its own, so
            // the window stays open until Save sets OK.
            close.DialogResult = DialogResult.Cancel; CancelButton = close;
            Shown += delegate { save.Focus(); };
            save.Click += (s, e) => Save();
            // The panel flows right to left, so Close, added first, sits at the far right with
            // Save to its left.
            buttons.Controls.Add(close); buttons.Controls.Add(save);
            layout.Controls.Add(buttons, 0, 3);
            Controls.Add(layout);
        }

        private void Save()
        {
            using (var dialog = new SaveFileDialog { Filter = "ZIP file (*.zip)|*.zip", DefaultExt = "zip", FileName = handoff.FileName,
                Title = "Save the case for a technician", RestoreDirectory = true })
            {
                // A cancelled file dialog or a declined privacy prompt returns quietly and leaves
                // status as it was.
                if (dialog.ShowDialog(this) != DialogResult.OK || !SavePrivacy.Confirm(this, dialog.FileName)) return;
                // A typed name can still end in another extension, and it is refused before
                // anything is written.
                if (!string.Equals(Path.GetExtension(dialog.FileName), ".zip", StringComparison.OrdinalIgnoreCase)) { status.Text = "Choose a filename ending in .zip."; return; }
                // Setting DialogResult on this modal form closes it. A thrown error instead keeps
                // it open and shows the reason for ".zip" files.
                try { handoff.Save(dialog.FileName); DialogResult = DialogResult.OK; }
                catch (Exception error) { status.Text = IncidentPage.SaveFailure(error, ".zip"); }
            }
        }
    }
}
