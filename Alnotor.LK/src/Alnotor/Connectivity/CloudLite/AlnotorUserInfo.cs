/*
 * Holds the signed-in user's code, mail, bearer token and name, which LKConnectionSettings stores
 * as JSON.
 */
namespace Alnotor.Connectivity.CloudLite
{
    public class AlnotorUserInfo
    {
        public string UserCode { get; set; }
        public string UserMail { get; set; }
        public string UserToken { get; set; }
        public string UserName { get; set; }
    }
}
