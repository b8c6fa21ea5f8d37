using System.Collections.Generic;
using System.Windows.Forms;
using System;
using System.Management;

namespace ralnoRen
{
    public partial class uc_HDDInfo : UserControl
    {
        private System.ComponentModel.IContainer components = null;
        private DataGridView dataGridView1;
        private ComboBox cb_HDDList;
        private DataGridViewTextBoxColumn ID;
        private DataGridViewTextBoxColumn Current;
        private DataGridViewTextBoxColumn Worst;
        private DataGridViewTextBoxColumn Threshold;
        private DataGridViewTextBoxColumn Data;
        private DataGridViewTextBoxColumn Status;

        /// <summary>
        /// The key is the drive's position in the Win32_DiskDrive result. The combo box index is
        /// used directly as this key, so list items must be added in the same order.
        /// </summary>
        Dictionary<int, HDD> dicDrives = new Dictionary<int, HDD>();

        public uc_HDDInfo()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.dataGridView1 = new DataGridView();
            this.ID = new DataGridViewTextBoxColumn();
            this.Current = new DataGridViewTextBoxColumn();
            this.Worst = new DataGridViewTextBoxColumn();
            this.Threshold = new DataGridViewTextBoxColumn();
            this.Data = new DataGridViewTextBoxColumn();
            this.Status = new DataGridViewTextBoxColumn();
            this.cb_HDDList = new ComboBox();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.SuspendLayout();
            // 
            // dataGridView1
            // 
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.AllowUserToDeleteRows = false;
            this.dataGridView1.AllowUserToResizeColumns = false;
            this.dataGridView1.AllowUserToResizeRows = false;
            this.dataGridView1.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.dataGridView1.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            this.dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Columns.AddRange(new DataGridViewColumn[] {
                this.ID,
                this.Current,
                this.Worst,
                this.Threshold,
                this.Data,
                this.Status});
            this.dataGridView1.Location = new System.Drawing.Point(8, 51);
            this.dataGridView1.Margin = new Padding(3, 4, 3, 4);
            this.dataGridView1.MultiSelect = false;
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.ReadOnly = true;
            this.dataGridView1.RowHeadersVisible = false;
            this.dataGridView1.RowTemplate.Height = 27;
            this.dataGridView1.Size = new System.Drawing.Size(579, 420);
            this.dataGridView1.TabIndex = 0;
            // 
            // ID
            // 
            this.ID.HeaderText = "ID";
            this.ID.Name = "ID";
            this.ID.ReadOnly = true;
            // 
            // Current
            // 
            this.Current.HeaderText = "Current";
            this.Current.Name = "Current";
            this.Current.ReadOnly = true;
            // 
            // Worst
            // 
            this.Worst.HeaderText = "Worst";
            this.Worst.Name = "Worst";
            this.Worst.ReadOnly = true;
            // 
            // Threshold
            // 
            this.Threshold.HeaderText = "Thres.";
            this.Threshold.Name = "Threshold";
            this.Threshold.ReadOnly = true;
            // 
            // Data
            // 
            this.Data.HeaderText = "Data";
            this.Data.Name = "Data";
            this.Data.ReadOnly = true;
            // 
            // Status
            // 
            this.Status.HeaderText = "Status";
            this.Status.Name = "Status";
            this.Status.ReadOnly = true;
            // 
            // cb_HDDList
            // 
            this.cb_HDDList.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cb_HDDList.FormattingEnabled = true;
            this.cb_HDDList.Location = new System.Drawing.Point(8, 17);
            this.cb_HDDList.Name = "cb_HDDList";
            this.cb_HDDList.Size = new System.Drawing.Size(579, 27);
            this.cb_HDDList.TabIndex = 1;
            this.cb_HDDList.SelectedIndexChanged += new EventHandler(this.cb_HDDList_SelectedIndexChanged);
            // 
            // uc_HDDInfo
            // 
            this.AutoScaleMode = AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.cb_HDDList);
            this.Controls.Add(this.dataGridView1);
            this.Font = new System.Drawing.Font("微軟正黑體", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.Margin = new Padding(3, 4, 3, 4);
            this.Name = "uc_HDDInfo";
            this.Size = new System.Drawing.Size(600, 480);
            this.Load += new EventHandler(this.uc_HDDInfo_Load);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion

        #region "Event handler"

        private void uc_HDDInfo_Load(object sender, EventArgs e)
        {
            try
            {
                ManagementObjectSearcher mngOSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
                // The later queries find their drive only by position, so the n-th entry of each
                // class is taken to belong to the n-th disk drive.
                int i = 0;

                foreach (ManagementObject mngObj in mngOSearcher.Get())
                {
                    HDD hddObj = new HDD();
                    hddObj.Model = mngObj["Model"].ToString().Trim();
                    hddObj.Type = mngObj["InterfaceType"].ToString().Trim();
                    dicDrives.Add(i, hddObj);
                    i++;
                }

                ManagementObjectSearcher mngPSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMedia");
                i = 0;

                foreach (ManagementObject mngObj in mngPSearcher.Get())
                {
                    // Win32_PhysicalMedia may return more entries than there are drives; extra
                    // entries are skipped so that dicDrives[i] cannot throw.
                    if (i >= dicDrives.Count)
                    {
                        break;
                    }

                    dicDrives[i].Serial = (mngObj["SerialNumber"] == null) ? "None" : mngObj["SerialNumber"].ToString().Trim();
                    i++;
                }

                ManagementObjectSearcher mngOSearcher2 = new ManagementObjectSearcher("Select * from Win32_DiskDrive");
                // The MSStorageDriver classes are queried in root\wmi; the Win32_DiskDrive query
                // given to the constructor is replaced before any Get.
                mngOSearcher2.Scope = new ManagementScope(@"\root\wmi");
                mngOSearcher2.Query = new ObjectQuery("Select * from MSStorageDriver_FailurePredictStatus");
                i = 0;

                // There is no bound check here: an entry with no drive at its index throws
                // KeyNotFoundException, and the outer catch ends the whole load.
                foreach (ManagementObject mngObj in mngOSearcher2.Get())
                {
                    dicDrives[i].IsOK = !(bool)mngObj.Properties["PredictFailure"].Value;
                    i++;
                }

                mngOSearcher2.Query = new ObjectQuery("Select * from MSStorageDriver_FailurePredictData");
                i = 0;

                foreach (ManagementObject mngObj in mngOSearcher2.Get())
                {
                    // Entries start at offset 2, 12 bytes apart. For j = 1 the id is at byte 14,
                    // the flags at 16, current at 17, worst at 18, and the raw data at bytes 19 to
                    // 22.
                    byte[] arrVendorSpecific = (byte[])mngObj.Properties["VendorSpecific"].Value;

                    //Each attribute need 12 byte
                    //Max attribute count is 30
                    //Reference: http://www.drdobbs.com/cpp/reading-smart-disk-data/184416207
                    //           http://www.hddtemp.org/hddtemp/docs/ATA-S12+24/d1321r3-ATA-ATAPI-6.pdf
                    for (int j = 0; j < 30; j++)
                    {
                        // Each slot fails on its own: a short array, an id missing from the table
                        // or a read past the end skips only that attribute. For j = 29, ToInt32
                        // needs at least 359 bytes.
                        try
                        {
                            int attrno = arrVendorSpecific[j * 12 + 2];
                            int flags = arrVendorSpecific[j * 12 + 4];
                            // When bit 0 is set, IsOK becomes false below and the grid's Status
                            // cell is left blank.
                            bool itemok = ((flags & 1) == 1); // reserved field spec idx 4 => bit 0
                            int current = arrVendorSpecific[j * 12 + 5];
                            int worst = arrVendorSpecific[j * 12 + 6];
                            int data = BitConverter.ToInt32(arrVendorSpecific, j * 12 + 7);

                            // Id 0 marks an unused slot; the values read for it are dropped.
                            if (attrno == 0)
                            {
                                continue;
                            }

                            // An id missing from HDD's table throws here, and the empty catch
                            // skips it.
                            Smart hddAttrObj = dicDrives[i].Attributes[attrno];
                            hddAttrObj.Current = current;
                            hddAttrObj.Worst = worst;
                            hddAttrObj.Data = data;
                            hddAttrObj.IsOK = !itemok;
                        }
                        catch
                        {
                        }
                    }

                    i++;
                }

                mngOSearcher2.Query = new ObjectQuery("Select * from MSStorageDriver_FailurePredictThresholds");
                i = 0;

                // Threshold data uses the same 12-byte stride; only the id at +2 and the threshold
                // at +3 are read.
                foreach (ManagementObject mngObj in mngOSearcher2.Get())
                {
                    byte[] arrVendorSpecific = (byte[])mngObj.Properties["VendorSpecific"].Value;

                    //Each attribute need 12 byte
                    //Max attribute count is 30
                    //Reference: http://www.drdobbs.com/cpp/reading-smart-disk-data/184416207
                    //           http://www.hddtemp.org/hddtemp/docs/ATA-S12+24/d1321r3-ATA-ATAPI-6.pdf
                    for (int j = 0; j < 30; j++)
                    {
                        try
                        {
                            int attrno = arrVendorSpecific[j * 12 + 2];
                            int threshold = arrVendorSpecific[j * 12 + 3];

                            if (attrno == 0)
                            {
                                continue;
                            }

                            Smart hddAttrObj = dicDrives[i].Attributes[attrno];
                            hddAttrObj.Threshold = threshold;
                        }
                        catch
                        {
                        }
                    }

                    i++;
                }

                foreach (KeyValuePair<int, HDD> drv in dicDrives)
                {
                    // IsOK is false by default, so a drive with no failure-predict status entry is
                    // also labelled "Not Support".
                    string str = drv.Value.Model + " (" + drv.Value.Serial + ") - " + drv.Value.Type + " - " + (drv.Value.IsOK ? "OK" : "Not Support");
                    cb_HDDList.Items.Add(str);
                }

                // This raises SelectedIndexChanged, which fills the grid. With no drives it
                // throws, and the catch below shows the message.
                cb_HDDList.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                // Any failure stops the remaining steps; drives added so far stay in dicDrives
                // even if the list is left empty.
                MessageBox.Show(ex.Message);
            }
        }

        private void cb_HDDList_SelectedIndexChanged(object sender, EventArgs e)
        {
            dataGridView1.Rows.Clear();
            DataGridViewRowCollection rows = dataGridView1.Rows;

            // SelectedIndex is used directly as the dicDrives key, which relies on list items and
            // keys being in the same order.
            foreach (KeyValuePair<int, Smart> kvp in dicDrives[cb_HDDList.SelectedIndex].Attributes)
            {
                if (kvp.Value.HasData)
                {
                    // Cell order must match the column order ID, Current, Worst, Threshold, Data,
                    // Status. The ID column shows the attribute name.
                    rows.Add(new Object[]{
                        kvp.Value.Attribute,
                        kvp.Value.Current,
                        kvp.Value.Worst,
                        kvp.Value.Threshold,
                        kvp.Value.Data,
                        kvp.Value.IsOK ? "OK" : ""
                    });
                }
            }
        }
        #endregion
    }
}
