namespace ralnoRen
{
    /// <summary>
    /// One SMART attribute of a drive, as uc_HDDInfo shows it in a grid row.
    /// </summary>
    public class Smart
    {
        private int current;

        public Smart(string attribute)
        {
            this.Attribute = attribute;
        }

        public string Attribute { get; private set; }

        /// <summary>
        /// Set only for attributes that the drive reported, which marks them as having data.
        /// </summary>
        public int Current
        {
            get { return this.current; }
            set
            {
                this.current = value;
                this.HasData = true;
            }
        }

        public int Worst { get; set; }

        public int Threshold { get; set; }

        public int Data { get; set; }

        public bool IsOK { get; set; }

        public bool HasData { get; private set; }
    }
}
