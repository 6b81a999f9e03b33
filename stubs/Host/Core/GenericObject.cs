// Stand-in of the environment's storable object base and its binary archive: fields marked
// [DefaultSerialization] are stored by key, [DefaultDuplication] says how Clone copies them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using PELTELOR.ElreVia.Core.Components;

namespace PELTELOR.ElreVia.Core.Objects
{
    public abstract class GenericObject2 : ICloneable
    {
        public virtual void AfterDeserialize()
        {
        }

        public virtual object Clone()
        {
            object copy = Activator.CreateInstance(GetType(), true);
            foreach (FieldInfo field in AllFields(GetType()))
            {
                var dup = (DefaultDuplicationAttribute)Attribute.GetCustomAttribute(field, typeof(DefaultDuplicationAttribute));
                if (dup != null)
                    field.SetValue(copy, dup.Method == DuplicationMethod.Deep ? DeepCopy(field.GetValue(this)) : field.GetValue(this));
            }
            return copy;
        }

        internal static object DeepCopy(object value)
        {
            if (value is ArrayList list)
                return new ArrayList(list.Cast<object>().Select(DeepCopy).ToList());
            if (value is byte[] bytes)
                return bytes.Clone();
            return value is ICloneable cloneable && !(value is string) ? cloneable.Clone() : value;
        }

        internal static IEnumerable<FieldInfo> AllFields(Type type)
        {
            for (; type != null && type != typeof(GenericObject2); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return field;
        }
    }

    public interface IArchiveWriter
    {
        void Initialize(Stream stream, Encoding encoding);
        void Save(object value);
    }

    public interface IArchiveReader
    {
        void Initialize(Stream stream);
        object Load();
    }

    /// <summary>Writes values, lists and storable objects (by TypeGuid and field keys) to a stream.</summary>
    public class BinaryArchiveWriter : IArchiveWriter
    {
        private BinaryWriter _writer;

        /// <summary>The storage version to write as; null writes every field. A field whose [StorageVersion] excludes it is left out.</summary>
        public Version StorageVersion { get; set; }

        private bool Stores(FieldInfo field)
        {
            var attr = (StorageVersionAttribute)Attribute.GetCustomAttribute(field, typeof(StorageVersionAttribute));
            return StorageVersion == null || attr == null || attr.Versions.Split(';').Any(stRange =>
            {
                string[] bounds = stRange.Split('-');
                return StorageVersion >= new Version(bounds[0]) && (bounds.Length == 1 || StorageVersion <= new Version(bounds[1]));
            });
        }

        public void Initialize(Stream stream, Encoding encoding)
        {
            _writer = new BinaryWriter(stream, encoding ?? Encoding.Unicode, true);
        }

        public void Save(object value)
        {
            switch (value)
            {
                case null: _writer.Write((byte)0); break;
                case string s: _writer.Write((byte)1); _writer.Write(s); break;
                case bool b: _writer.Write((byte)2); _writer.Write(b); break;
                case int i: _writer.Write((byte)3); _writer.Write(i); break;
                case long l: _writer.Write((byte)4); _writer.Write(l); break;
                case Guid g: _writer.Write((byte)5); _writer.Write(g.ToByteArray()); break;
                case byte[] bytes: _writer.Write((byte)6); _writer.Write(bytes.Length); _writer.Write(bytes); break;
                case IList list:
                    _writer.Write((byte)7);
                    _writer.Write(list.Count);
                    foreach (object item in list)
                        Save(item);
                    break;
                case GenericObject2 obj:
                    Guid typeGuid = TypeGuidAttribute.Of(obj.GetType());
                    if (typeGuid == Guid.Empty)
                        throw new NotSupportedException("No TypeGuid on " + obj.GetType().FullName);
                    var fields = GenericObject2.AllFields(obj.GetType())
                        .Select(f => new { Field = f, Attr = (DefaultSerializationAttribute)Attribute.GetCustomAttribute(f, typeof(DefaultSerializationAttribute)) })
                        .Where(x => x.Attr != null && Stores(x.Field)).ToList();
                    _writer.Write((byte)8);
                    _writer.Write(typeGuid.ToByteArray());
                    _writer.Write(fields.Count);
                    foreach (var x in fields)
                    {
                        _writer.Write(x.Attr.Key);
                        Save(x.Field.GetValue(obj));
                    }
                    break;
                default:
                    throw new NotSupportedException("Cannot archive " + value.GetType().FullName);
            }
            _writer.Flush();
        }
    }

    /// <summary>Reads what BinaryArchiveWriter wrote; a stored field that the data lacks gets its [StorageDefaultValue].</summary>
    public class BinaryArchiveReader : IArchiveReader
    {
        private BinaryReader _reader;

        public void Initialize(Stream stream)
        {
            _reader = new BinaryReader(stream, Encoding.Unicode, true);
        }

        public object Load()
        {
            byte tag = _reader.ReadByte();
            switch (tag)
            {
                case 0: return null;
                case 1: return _reader.ReadString();
                case 2: return _reader.ReadBoolean();
                case 3: return _reader.ReadInt32();
                case 4: return _reader.ReadInt64();
                case 5: return new Guid(_reader.ReadBytes(16));
                case 6: return _reader.ReadBytes(_reader.ReadInt32());
                case 7:
                    int nCount = _reader.ReadInt32();
                    var list = new ArrayList(nCount);
                    for (int i = 0; i < nCount; i++)
                        list.Add(Load());
                    return list;
                case 8:
                    Guid typeGuid = new Guid(_reader.ReadBytes(16));
                    Type type = ComponentManager.Singleton.GetType(typeGuid);
                    if (type == null)
                        throw new InvalidDataException("Unknown stored type " + typeGuid);
                    object obj = Activator.CreateInstance(type, true);
                    var values = new Dictionary<string, object>();
                    int nFields = _reader.ReadInt32();
                    for (int i = 0; i < nFields; i++)
                    {
                        string stKey = _reader.ReadString();
                        values[stKey] = Load();
                    }
                    foreach (FieldInfo field in GenericObject2.AllFields(type))
                    {
                        var attr = (DefaultSerializationAttribute)Attribute.GetCustomAttribute(field, typeof(DefaultSerializationAttribute));
                        if (attr == null)
                            continue;
                        object value;
                        if (values.TryGetValue(attr.Key, out value))
                            field.SetValue(obj, value);
                        else if (Attribute.GetCustomAttribute(field, typeof(StorageDefaultValueAttribute)) is StorageDefaultValueAttribute def)
                            field.SetValue(obj, def.Value);
                    }
                    return obj;
                default:
                    throw new InvalidDataException("Bad archive tag " + tag);
            }
        }
    }
}
