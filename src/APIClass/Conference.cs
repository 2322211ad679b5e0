using System.Collections.Generic;

namespace TALRETRA.LDAPSync.APIClass
{
    /// <summary>
    /// A meeting room as the Anywhere API lists it.
    /// </summary>
    public class GetConference
    {
        public int id { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// A meeting room as it is posted to the Anywhere API.
    /// </summary>
    public class CreateConference
    {
        public string name { get; set; }
        public string description { get; set; }
        public string pin { get; set; }
        public string guest_pin { get; set; }
        public List<string> aliases { get; set; }
    }
}
