// Stands in for the Revit API (Autodesk.Revit.DB.ExtensibleStorage): schemas of named simple fields and
// the entities of a schema that an element carries. Setting or deleting an entity needs an open transaction.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public partial class Schema
    {
        private static readonly Dictionary<Guid, Schema> schemas = new Dictionary<Guid, Schema>();
        internal Schema(Guid guid, Dictionary<string, Type> fields) { GUID = guid; Fields = fields; }
        public Guid GUID { get; }
        internal Dictionary<string, Type> Fields { get; }
        public static Schema Lookup(Guid guid) { lock (schemas) return schemas.TryGetValue(guid, out var s) ? s : null; }
        internal static Schema Register(Schema schema)
        {
            lock (schemas)
            {
                if (schemas.ContainsKey(schema.GUID)) throw new InvalidOperationException("A schema with this GUID already exists.");
                return schemas[schema.GUID] = schema;
            }
        }
    }

    public partial class SchemaBuilder
    {
        private readonly Guid guid;
        private readonly Dictionary<string, Type> fields = new Dictionary<string, Type>();
        public SchemaBuilder(Guid guid) { this.guid = guid; }
        public SchemaBuilder SetSchemaName(string schemaName) => this;
        public void AddSimpleField(string fieldName, Type fieldType) => fields.Add(fieldName, fieldType);
        public Schema Finish() => Schema.Register(new Schema(guid, new Dictionary<string, Type>(fields)));
    }

    public partial class Entity
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        public Schema Schema { get; }
        public bool IsValid() => Schema != null;
        public void Set<T>(string fieldName, T value)
        {
            if (!Schema.Fields.TryGetValue(fieldName, out var type) || type != typeof(T)) throw new ArgumentException("The schema has no field " + fieldName + " of type " + typeof(T).Name + ".");
            values[fieldName] = value;
        }
        public T Get<T>(string fieldName)
        {
            if (!Schema.Fields.TryGetValue(fieldName, out var type) || type != typeof(T)) throw new ArgumentException("The schema has no field " + fieldName + " of type " + typeof(T).Name + ".");
            return values.TryGetValue(fieldName, out var v) ? (T)v : default(T);
        }
        internal Entity Copy()
        {
            var copy = new Entity(Schema);
            foreach (var kv in values) copy.values[kv.Key] = kv.Value;
            return copy;
        }
    }
}

namespace Autodesk.Revit.DB
{
    using Autodesk.Revit.DB.ExtensibleStorage;

    public partial class Element
    {
        private readonly Dictionary<Guid, Entity> entities = new Dictionary<Guid, Entity>();
        public Entity GetEntity(Schema schema) => entities.TryGetValue(schema.GUID, out var e) ? e.Copy() : new Entity();
        public void SetEntity(Entity entity)
        {
            if (Document != null && !Document.IsModifiable) throw new InvalidOperationException("Modification of the document is forbidden: no transaction is open.");
            entities[entity.Schema.GUID] = entity.Copy();
        }
        public bool DeleteEntity(Schema schema)
        {
            if (Document != null && !Document.IsModifiable) throw new InvalidOperationException("Modification of the document is forbidden: no transaction is open.");
            return entities.Remove(schema.GUID);
        }
    }
}
