/*
 * Holds an error reply of the API, named after its fields.
 */
namespace TALRETRA.LDAPSync.APIClass
{
    public class ErrorMessage
    {
        public string error { get; set; }
        public string error_description { get; set; }
        public string message { get; set; }
    }
}
