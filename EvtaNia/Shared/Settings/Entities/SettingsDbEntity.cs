/*
 * LiteDB document for one named setting stored as a string, given a new ObjectId when constructed.
 */
using LiteDB;

namespace EvtaNia.Shared.Settings.Entities
{
    public class SettingsDbEntity
    {
        [BsonId]
        public ObjectId Id { get; set; }

        public string Name { get; set; }

        public string Value { get; set; }

        public SettingsDbEntity():base()
        {
            Id = ObjectId.NewObjectId();
        }
    }
}
