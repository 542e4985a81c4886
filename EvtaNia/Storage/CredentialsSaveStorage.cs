/*
 * Plain data holder with a URL, a user name and a password as settable strings.
 */
namespace EvtaNia.Storage
{
    public class CredentialsSaveStorage
    {
        public string Url { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
