/*
 * Tests load uc_HDDInfo against a chosen WMI data file and compare what the disk combo box and the
 * SMART grid show. Show sets WMI_DATA, puts the control in a form and runs a timer that closes any
 * modal window the load opens, recording it in messageShown. Rows flattens each grid row to one
 * "|"-joined string, so a whole row compares as a single value.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ralnoRen;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Shows uc_HDDInfo in a window, as ralnoRen's start does, over the WMI stand-in.
    /// </summary>
    public class HDDInfoTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this starts false in every test, and only
        /// the timer sets it.
        /// </summary>
        private bool messageShown;

        /// <summary>
        /// A message box that the load shows is closed, as a user would, and noted.
        /// </summary>
        private Form Show(string wmiData)
        {
            // Set before the form is shown, because each WMI query reads the variable when it
            // runs.
            Environment.SetEnvironmentVariable("WMI_DATA", wmiData);
            Form form = new Form();
            form.Controls.Add(new uc_HDDInfo());
            using (Timer closer = new Timer())
            {
                closer.Interval = 100;
                closer.Tick += (sender, e) =>
                {
                    Form message = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Modal);
                    if (message != null)
                    {
                        this.messageShown = true;
                        message.Close();
                    }
                };
                closer.Start();
                form.Show();
                Application.DoEvents();
            }

            return form;
        }

        /// <summary>
        /// Convert.ToString gives an empty string for a null cell, which is why a row can end in a
        /// bare "|".
        /// </summary>
        private static string[] Rows(DataGridView grid)
        {
            return grid.Rows.Cast<DataGridViewRow>()
                .Select(row => string.Join("|", row.Cells.Cast<DataGridViewCell>().Select(cell => Convert.ToString(cell.Value))))
                .ToArray();
        }

        [Fact]
        public void ListsDisksAndShowsTheChosenDisksSmartData()
        {
            using (Form form = Show(Path.Combine(Sandbox.Repo, "stubs", "wmi.txt")))
            {
                var list = (ComboBox)form.Controls[0].Controls["cb_HDDList"];
                var grid = (DataGridView)form.Controls[0].Controls["dataGridView1"];

                Assert.False(this.messageShown);
                Assert.Equal(new[] { "Sample HDD 1TB (WD-0001) - IDE - OK", "Sample SSD 256GB (None) - SCSI - Not Support" }, list.Items.Cast<string>());
                Assert.Equal(new[] { "Raw Read Error Rate|200|200|51|0|OK", "Power-On Hours|99|99|0|1234|OK", "Temperature|108|90|0|40|OK" }, Rows(grid));

                // Attribute 170 is not in the table of known attributes, so it is left out.
                list.SelectedIndex = 1;
                // Choosing the second disk refills the grid: attribute 5 shows a current value of
                // 1 under a threshold of 10, with an empty status cell.
                Assert.Equal(new[] { "Reallocated Sectors Count|1|1|10|255|", "Power Cycle Count|99|99|0|10|OK" }, Rows(grid));
            }
        }

        [Fact]
        public void NoWmiDataLeavesAnEmptyListAndSaysSo()
        {
            using (Form form = Show(Path.Combine(Sandbox.Root, "missing.txt")))
            {
                Assert.True(this.messageShown);
                Assert.Empty(((ComboBox)form.Controls[0].Controls["cb_HDDList"]).Items);
                Assert.Empty(Rows((DataGridView)form.Controls[0].Controls["dataGridView1"]));
            }
        }
    }
}
