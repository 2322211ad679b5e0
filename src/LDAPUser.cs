/*
 * Plain data holder for directory user attributes: one string property per field and no logic of
 * its own, so every property starts null until the code that fills it assigns a value.
 */
namespace TALRETRA.LDAPSync
{
    public class LDAPUser
    {
        //Basic information which is useful to the requirement
        public string Sn { get; set; }
        public string GivenName { get; set; }
        public string Mail { get; set; }
        public string MailPrefix { get; set; }
        public string MailSuffix { get; set; }
        public string SAMAccountName { get; set; }
        public string TelephoneNumber { get; set; }
        public string Mobile { get; set; }
        public string DisplayName { get; set; }
        public string IpPhone { get; set; }
        public string VmrGuestPin { get; set; }
        public string VmrHostPin { get; set; }

    }
}
