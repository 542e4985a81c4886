using System.Collections.Generic;

namespace EvtaNia.Models
{
    /// <summary>
    /// One stored domain with its credentials. The constructor does not create Credentials, so it
    /// stays null until it is set.
    /// </summary>
    public class StoredDomainModel
    {
        #region JSON Properties

        public object Id { get; set; }

        /// <summary>
        /// URL of domain.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// A <see cref="bool"/> representing whether the credentials of this domain should be stored anytime in the future.
        /// </summary>
        public bool DoNotStore { get; set; }

        /// <summary>
        /// A list of all <see cref="StoredDomainCredentialModel"/>s available for that domain.
        /// </summary>
        public List<StoredDomainCredentialModel> Credentials { get; set; }

        #endregion JSON Properties

        public StoredDomainModel()
        {
        }
    }
}
