/*
 * LiteDB document grouping saved credentials under one Url with a DoNotStore opt-out. Construction
 * assigns a new ObjectId and an empty Credentials list, so the list starts non-null.
 */
using LiteDB;
using EvtaNia.Models;
using System.Collections.Generic;

namespace EvtaNia.Shared.Settings.Entities
{
    public class StoredDomainsDbEntity
    {
        [BsonId]
        public ObjectId Id { get; set; }

        public string Url { get; set; }

        public bool DoNotStore { get; set; }

        public List<CredentialDbEntity> Credentials { get; set; }

        public StoredDomainsDbEntity() : base()
        {
            Id = ObjectId.NewObjectId();
            Credentials = new List<CredentialDbEntity>();
        }
    }
}
