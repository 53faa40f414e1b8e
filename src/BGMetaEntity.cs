using System;
using System.Collections.Generic;

namespace BansheeGz.BGDatabase
{
    /// <summary>Entity id, compared by value</summary>
    public readonly struct BGId : IEquatable<BGId>
    {
        private readonly Guid value;

        private BGId(Guid value) => this.value = value;

        /// <summary>new unique id</summary>
        public static BGId NewId => new BGId(Guid.NewGuid());

        public bool Equals(BGId other) => value.Equals(other.value);

        public override bool Equals(object obj) => obj is BGId other && Equals(other);

        public override int GetHashCode() => value.GetHashCode();

        public override string ToString() => value.ToString();
    }

    /// <summary>Meta (table) of entities</summary>
    public class BGMetaEntity
    {
        private readonly List<BGEntity> entities = new List<BGEntity>();

        /// <summary>repo this meta belongs to</summary>
        public BGRepo Repo { get; }

        /// <summary>true, once the meta is deleted</summary>
        public bool IsDeleted { get; private set; }

        /// <summary>number of entities</summary>
        public int CountEntities => entities.Count;

        /// <summary>entity by its current index</summary>
        public BGEntity this[int entityIndex] => entities[entityIndex];

        /// <param name="repo">repo this meta belongs to</param>
        public BGMetaEntity(BGRepo repo) => Repo = repo;

        /// <summary>current index of entity with given id (-1, if not found)</summary>
        public int FindEntityIndex(BGId id) => entities.FindIndex(entity => entity.Id.Equals(id));

        /// <summary>add new entity with given id</summary>
        public BGEntity NewEntity(BGId id)
        {
            var entity = new BGEntity(this, id);
            entities.Add(entity);
            return entity;
        }

        /// <summary>delete this meta</summary>
        public void Delete() => IsDeleted = true;

        internal void Remove(BGEntity entity) => entities.Remove(entity);
    }

    /// <summary>Entity (row) of a meta</summary>
    public class BGEntity
    {
        private readonly BGMetaEntity meta;

        /// <summary>entity id</summary>
        public BGId Id { get; }

        /// <summary>true, once the entity is deleted</summary>
        public bool IsDeleted { get; private set; }

        /// <summary>entity name (the value of the entity name field)</summary>
        public string Name { get; internal set; }

        internal BGEntity(BGMetaEntity meta, BGId id)
        {
            this.meta = meta;
            Id = id;
        }

        /// <summary>delete this entity; the entities after it move up one index</summary>
        public void Delete()
        {
            meta.Remove(this);
            IsDeleted = true;
        }
    }
}
