/*
 * LiteDB document holding one saved user name and password; the constructor assigns a fresh
 * ObjectId, so every new instance already has its key.
 */
using LiteDB;
using EvtaNia.Models;

namespace EvtaNia.Shared.Settings.Entities
{
    public class CredentialDbEntity
    {
        [BsonId]
        public ObjectId Id { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public CredentialDbEntity() : base()
        {
            Id = ObjectId.NewObjectId();
        }
    }
}
