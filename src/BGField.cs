using System;
using System.Collections.Generic;
using System.Text;

namespace BansheeGz.BGDatabase
{
    /// <summary>Field (column) of a meta</summary>
    public abstract class BGField
    {
        /// <summary>meta this field belongs to</summary>
        public BGMetaEntity Meta { get; }

        /// <summary>field name</summary>
        public string Name { get; }

        /// <summary>true, once the field is deleted</summary>
        public bool IsDeleted { get; private set; }

        /// <summary>bytes a value takes (0, if values differ in size)</summary>
        public abstract int ConstantSize { get; }

        /// <summary>loader of this field's stored values (null, if nothing is left to load)</summary>
        public BGLazyLoaderFieldI Loader { get; set; }

        protected BGField(BGMetaEntity meta, string name)
        {
            Meta = meta;
            Name = name;
        }

        /// <summary>store the value, decoded from bytes, as given entity's value</summary>
        public abstract void FromBytes(int entityIndex, ArraySegment<byte> segment);

        /// <summary>delete this field</summary>
        public void Delete() => IsDeleted = true;

        /// <summary>load given entity's stored values, if they are not loaded yet</summary>
        protected void EnsureLoaded(int entityIndex)
        {
            if (Loader != null && !Loader.LoaderMeta.IsLoaded(entityIndex)) Loader.LoaderMeta.Load(entityIndex);
        }
    }

    /// <summary>Field with values of type T</summary>
    public abstract class BGField<T> : BGField
    {
        private readonly Dictionary<BGId, T> values = new Dictionary<BGId, T>();

        protected BGField(BGMetaEntity meta, string name) : base(meta, name)
        {
        }

        /// <summary>value by entity index; the entity is loaded first</summary>
        public T this[int entityIndex]
        {
            get
            {
                EnsureLoaded(entityIndex);
                return GetStoredValue(entityIndex);
            }
            set
            {
                EnsureLoaded(entityIndex);
                SetStoredValue(entityIndex, value);
                Meta.Repo.Events.FireFieldChanged(this, entityIndex);
            }
        }

        protected virtual T GetStoredValue(int entityIndex) => values.TryGetValue(Meta[entityIndex].Id, out var value) ? value : default;

        protected virtual void SetStoredValue(int entityIndex, T value) => values[Meta[entityIndex].Id] = value;
    }

    /// <summary>Field with int values</summary>
    public class BGFieldInt : BGField<int>
    {
        public BGFieldInt(BGMetaEntity meta, string name) : base(meta, name)
        {
        }

        /// <summary>bytes a value takes</summary>
        public override int ConstantSize => 4;

        /// <summary>value from 4 bytes, little-endian</summary>
        public static int ValueFromBytes(ArraySegment<byte> segment) => BitConverter.ToInt32(segment.Array, segment.Offset);

        /// <summary>store the value, decoded from bytes, as given entity's value</summary>
        public override void FromBytes(int entityIndex, ArraySegment<byte> segment) => this[entityIndex] = ValueFromBytes(segment);
    }

    /// <summary>Field with string values</summary>
    public class BGFieldStringA : BGField<string>
    {
        public BGFieldStringA(BGMetaEntity meta, string name) : base(meta, name)
        {
        }

        /// <summary>values differ in size</summary>
        public override int ConstantSize => 0;

        /// <summary>value from UTF-8 bytes</summary>
        public static string ValueFromBytes(ArraySegment<byte> segment) => Encoding.UTF8.GetString(segment.Array, segment.Offset, segment.Count);

        /// <summary>store the value, decoded from bytes, as given entity's value</summary>
        public override void FromBytes(int entityIndex, ArraySegment<byte> segment) => this[entityIndex] = ValueFromBytes(segment);
    }

    /// <summary>Entity name field: its value is the entity's name</summary>
    public class BGFieldEntityName : BGFieldStringA
    {
        public BGFieldEntityName(BGMetaEntity meta, string name) : base(meta, name)
        {
        }

        /// <summary>set given entity's name</summary>
        public void SetEntityValue(int entityIndex, string value) => Meta[entityIndex].Name = value;

        protected override string GetStoredValue(int entityIndex) => Meta[entityIndex].Name;

        protected override void SetStoredValue(int entityIndex, string value) => SetEntityValue(entityIndex, value);
    }
}
