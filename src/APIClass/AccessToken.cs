/*
 * Named after the fields of the Anywhere API's token reply: AccessToken holds one reply, and
 * AccessTokenMemory keeps one token in static properties that the whole process shares.
 */
namespace TALRETRA.LDAPSync.APIClass
{
    public class AccessToken
    {
        public string access_token { get; set; }
        public int expires_in { get; set; }
        public string token_type { get; set; }
    }

    /// <summary>
    /// The token that AnywhereClient.GetToken caches between calls.
    /// </summary>
    public static class AccessTokenMemory
    {
        public static string access_token { get; set; }
        public static int expires_in { get; set; }
        public static string token_type { get; set; }
    }
}
