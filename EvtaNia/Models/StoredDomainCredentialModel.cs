namespace EvtaNia.Models
{
    /// <summary>
    /// Id is typed object, so it takes whatever id value the JSON holds. Clone is shallow, so the
    /// copy shares the same Id instance.
    /// </summary>
    public class StoredDomainCredentialModel
    {
        #region JSON Properties

        /// <summary>
        /// Unique identifier of the stored credentials.
        /// </summary>
        public object Id { get; set; }

        /// <summary>
        /// Username of stored domain.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Password of stored domain.
        /// </summary>
        public string Password { get; set; }

        #endregion JSON Properties

        #region Other

        /// <summary>
        /// Used for cloning.
        /// </summary>
        /// <returns></returns>
        public StoredDomainCredentialModel Clone() => (StoredDomainCredentialModel)MemberwiseClone();

        #endregion Other
    }
}
