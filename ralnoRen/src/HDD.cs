/*
 * Names the known SMART attribute ids and gives each HDD one Smart per id, alongside the drive's
 * model, type, serial and overall OK flag. The name table is static and only the constructor reads
 * it, so every HDD starts with the same keys, each Smart holding just its name until a reader
 * fills in the values.
 */
using System.Collections.Generic;

namespace ralnoRen
{
    /// <summary>
    /// A disk drive with its SMART attributes, keyed by attribute id.
    /// </summary>
    public class HDD
    {
        /// <summary>
        /// Shared by all instances and not changed after initialization; its 37 ids are the only
        /// keys an HDD's Attributes starts with, so an id such as 170 has no slot.
        /// </summary>
        private static readonly Dictionary<int, string> attributeNames = new Dictionary<int, string>
        {
            { 1, "Raw Read Error Rate" },
            { 2, "Throughput Performance" },
            { 3, "Spin-Up Time" },
            { 4, "Start/Stop Count" },
            { 5, "Reallocated Sectors Count" },
            { 6, "Read Channel Margin" },
            { 7, "Seek Error Rate" },
            { 8, "Seek Time Performance" },
            { 9, "Power-On Hours" },
            { 10, "Spin Retry Count" },
            { 11, "Recalibration Retries" },
            { 12, "Power Cycle Count" },
            { 13, "Soft Read Error Rate" },
            { 183, "SATA Downshift Error Count" },
            { 184, "End-to-End Error" },
            { 187, "Reported Uncorrectable Errors" },
            { 188, "Command Timeout" },
            { 189, "High Fly Writes" },
            { 190, "Airflow Temperature" },
            { 191, "G-Sense Error Rate" },
            { 192, "Power-off Retract Count" },
            { 193, "Load/Unload Cycle Count" },
            { 194, "Temperature" },
            { 195, "Hardware ECC Recovered" },
            { 196, "Reallocation Event Count" },
            { 197, "Current Pending Sector Count" },
            { 198, "Uncorrectable Sector Count" },
            { 199, "UltraDMA CRC Error Count" },
            { 200, "Write Error Rate" },
            { 220, "Disk Shift" },
            { 222, "Loaded Hours" },
            { 223, "Load/Unload Retry Count" },
            { 224, "Load Friction" },
            { 226, "Load-in Time" },
            { 240, "Head Flying Hours" },
            { 241, "Total LBAs Written" },
            { 242, "Total LBAs Read" }
        };

        /// <summary>
        /// Holds one Smart for each known attribute id, so an id that the table lacks is not
        /// found.
        /// </summary>
        public HDD()
        {
            this.Attributes = new Dictionary<int, Smart>();

            // Each Smart starts with HasData false and keeps it until Current is assigned, so a
            // caller can tell reported attributes from ones the drive never sent.
            foreach (KeyValuePair<int, string> attributeName in attributeNames)
            {
                // Add would throw on a repeated key, but the keys come from a dictionary and so
                // are unique.
                this.Attributes.Add(attributeName.Key, new Smart(attributeName.Value));
            }
        }

        public string Model { get; set; }

        public string Type { get; set; }

        public string Serial { get; set; }

        public bool IsOK { get; set; }

        public Dictionary<int, Smart> Attributes { get; private set; }
    }
}
