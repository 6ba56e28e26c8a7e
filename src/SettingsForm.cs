/*
 * Shows the stored before-send action, after-send action and paste flag, and writes each change
 * straight back to application settings as it happens, so the Ok button only closes the form.
 */
using System;
using System.Windows.Forms;

namespace SollaBex
{
    public partial class SettingsForm : Form
    {
        /// <summary>
        /// Entries match the combo box items by position, because the change handler indexes this
        /// array with the selected index.
        /// </summary>
        readonly string[] beforePrintActionDescriptions = new string[]
        {
            "No action",
            "Equals keyboard insert key"
        };

        readonly string[] afterPrintActionDescriptions = new string[]
        {
            "No action",
            "Equals keyboard down arrow key",
            "Equals keyboard right arrow key",
            "Equals keyboard enter key",
            "Equals keyboard tab key"
        };

        public SettingsForm()
        {
            InitializeComponent();

            // Moving SelectedIndex off its initial -1 raises the change handlers, which fill the
            // description labels and save the same values again. The stored bytes must be valid
            // item indexes (0–1 and 0–4), or the assignment throws.
            BeforePrintActionCbo.SelectedIndex = Properties.Settings.Default.BeforePrintAction;
            AfterPrintActionCbo.SelectedIndex = Properties.Settings.Default.AfterPrintAction;
            PrintPasterChkBx.Checked = Properties.Settings.Default.PrintPaste;
        }

        private void BeforePrintActionCbo_SelectedIndexChanged(object sender, EventArgs e)
        {
            int index = (sender as ComboBox).SelectedIndex;
            BeforePrintActionDescriptionLbl.Text = beforePrintActionDescriptions[index];
            // The saved byte is the item index, so reordering the combo items changes what
            // already-saved values mean.
            Properties.Settings.Default.BeforePrintAction = (byte)index;
            Properties.Settings.Default.Save();
        }

        private void AfterPrintActionCbx_SelectedIndexChanged(object sender, EventArgs e)
        {
            int index = (sender as ComboBox).SelectedIndex;
            AfterPrintActionDescriptionLbl.Text = afterPrintActionDescriptions[index];
            Properties.Settings.Default.AfterPrintAction = (byte)index;
            Properties.Settings.Default.Save();
        }

        private void OkBtn_OnClick(object sender, EventArgs e)
        {
            Close();
        }

        private void PrintPasterChkBx_CheckedChanged(object sender, EventArgs e)
        {
            Properties.Settings.Default.PrintPaste = (sender as CheckBox).Checked;
            Properties.Settings.Default.Save();
        }
    }
}
