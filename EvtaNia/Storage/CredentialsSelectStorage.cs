/*
 * Plain data holder that pairs a URL with one stored domain credential.
 */
using EvtaNia.Models;

namespace EvtaNia.Storage
{
    public class CredentialsSelectStorage
    {
        public string Url { get; set; }
        public StoredDomainCredentialModel Credential { get; set; }
    }
}
