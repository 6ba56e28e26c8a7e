/*
 * Checks that SettingsForm shows the description of the chosen after-print action and writes both
 * choices into Settings.Default as soon as they change.
 */
using System.Windows.Forms;
using SollaBex;
using SollaBex.Properties;
using Xunit;

namespace SollaBex.Tests
{
    public class SettingsFormTests
    {
        [Fact]
        public void ChoicesShowTheirDescriptionAndAreSavedAtOnce()
        {
            using (var form = new SettingsForm())
            {
                var after = (ComboBox)form.Controls.Find("AfterPrintActionCbo", true)[0];
                var description = form.Controls.Find("AfterPrintActionDescriptionLbl", true)[0];
                var paste = (CheckBox)form.Controls.Find("PrintPasterChkBx", true)[0];

                after.SelectedIndex = 3;
                paste.Checked = false;

                Assert.Equal("Equals keyboard enter key", description.Text);
                Assert.Equal(3, Settings.Default.AfterPrintAction);
                Assert.False(Settings.Default.PrintPaste);

                // Puts both choices back to index 0 and checked, since Settings.Default is shared
                // by every test in the process.
                after.SelectedIndex = 0;
                paste.Checked = true;
            }
        }
    }
}
