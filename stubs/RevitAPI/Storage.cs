/*
 * Заглушка Revit API — не код Autodesk: Extensible Storage. SchemaBuilder.Finish регистрирует
 * схему, и Schema.Lookup её находит; сущность читает и пишет только поля своей схемы с их типом.
 * Сущность без схемы недействительна (IsValid() == false).
 */
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public }

    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registered = new Dictionary<Guid, Schema>();
        internal readonly Dictionary<string, Type> Fields;

        internal Schema(Guid guid, Dictionary<string, Type> fields) { GUID = guid; Fields = fields; }

        public Guid GUID { get; }

        public static Schema Lookup(Guid guid)
        {
            lock (Registered) { return Registered.TryGetValue(guid, out Schema s) ? s : null; }
        }

        internal static void Register(Schema schema)
        {
            lock (Registered) { Registered[schema.GUID] = schema; }
        }
    }

    public class SchemaBuilder
    {
        private readonly Guid _guid;
        private readonly Dictionary<string, Type> _fields = new Dictionary<string, Type>();

        public SchemaBuilder(Guid guid) { _guid = guid; }

        /// <summary>
        /// The schema name, access levels and documentation are dropped in this stub, unlike Revit,
        /// where the finished Schema keeps them and reports them through its properties.
        /// </summary>
        public void SetSchemaName(string name) { }
        public void SetReadAccessLevel(AccessLevel level) { }
        public void SetWriteAccessLevel(AccessLevel level) { }
        public void SetDocumentation(string documentation) { }

        public void AddSimpleField(string name, Type type) { _fields.Add(name, type); }

        public Schema Finish()
        {
            var schema = new Schema(_guid, _fields);
            Schema.Register(schema);
            return schema;
        }
    }

    public class Entity
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }

        public Schema Schema { get; }

        public bool IsValid() { return Schema != null; }

        public void Set<T>(string fieldName, T value)
        {
            Check<T>(fieldName);
            _values[fieldName] = value;
        }

        public T Get<T>(string fieldName)
        {
            Check<T>(fieldName);
            return _values.TryGetValue(fieldName, out object v) ? (T)v : default(T);
        }

        private void Check<T>(string fieldName)
        {
            if (Schema == null || !Schema.Fields.TryGetValue(fieldName, out Type type) || type != typeof(T))
                throw new ArgumentException("В схеме нет поля «" + fieldName + "» типа " + typeof(T).Name + ".");
        }
    }
}
