namespace TALRETRA.LDAPSync.Models
{
    /// <summary>
    /// One row of the CSV source; the CSV header uses these property names.
    /// </summary>
    public class CSVUserModel
    {
        public string Mail { get; set; }
        public string Mobile { get; set; }
        public string IpPhone { get; set; }
        public string TelephoneNumber { get; set; }
        public string GivenName { get; set; }
        public string Sn { get; set; }
        public string DisplayName { get; set; }
        public string VmrHostPin { get; set; }
        public string VmrGuestPin { get; set; }
    }
}
