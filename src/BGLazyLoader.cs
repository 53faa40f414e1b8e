using System;
using System.Collections.Generic;

namespace BansheeGz.BGDatabase
{
    /// <summary>Repo is responsible for loading data as a whole</summary>
    public interface BGLazyLoaderRepoI
    {
        /// <summary>load data</summary>
        void Load();
    }

    /// <summary>Meta is responsible for loading data related to one entity meta type</summary>
    public interface BGLazyLoaderMetaI
    {
        /// <summary>return entity id by it's index in meta</summary>
        BGId GetId(int index);

        /// <summary>loader given entity by it's id</summary>
        void Load(BGId id);

        /// <summary>loader given entity by it's index (might be delete index)</summary>
        void Load(int currentEntityIndex);

        /// <summary>returns true, if entity is loaded</summary>
        bool IsLoaded(BGId id);

        /// <summary>returns true, if entity is loaded (by it's current index)</summary>
        bool IsLoaded(int currentEntityIndex);

        /// <summary>returns current index (well, possibly -1, if deleted) by it's id</summary>
        int GetCurrentIndex(BGId id);

        /// <summary>returns id, if such entry was loaded</summary>
        bool ContainsKey(BGId id);

        /// <summary>load all data</summary>
        void LoadAll();
    }


    /// <summary>Field is responsible for loading data pertaining given meta field</summary>
    public interface BGLazyLoaderFieldI
    {
        /// <summary>Meta which this loader pertaining to</summary>
        BGLazyLoaderMetaI LoaderMeta { get; }

        /// <summary>Field which this loader pertaining to</summary>
        BGField Field { get; }

        /// <summary>Walk by not-loaded indexes</summary>
        void ForEachNotLoaded(Action<int> action);

        /// <summary>load data for given index</summary>
        void Load(BGId entityId, int index);
    }

    /// <summary>
    ///     Loader for meta field(s) (which have constant size)
    /// </summary>
    public class BGLazyLoaderFieldConstantSize : BGLazyLoaderFieldI
    {
        private readonly BGLazyLoaderMeta loaderMeta;

        private readonly BGField field;

        private readonly ArraySegment<byte> segment;

        /// <summary>Meta which this loader pertaining to</summary>
        public BGLazyLoaderMetaI LoaderMeta => loaderMeta;

        /// <summary>Field which this loader pertaining to</summary>
        public BGField Field => field;

        /// <param name="field">Field which this loader pertaining to</param>
        /// <param name="segment">source segment</param>
        /// <param name="loaderMeta">Meta which this loader pertaining to</param>
        public BGLazyLoaderFieldConstantSize(BGField field, ArraySegment<byte> segment, BGLazyLoaderMeta loaderMeta)
        {
            if (field.ConstantSize <= 0) throw new BGException("Can not load field $ , cause it does not have constant size", field.Name);
            this.loaderMeta = loaderMeta;
            this.field = field;
            this.segment = segment;
            //register
            loaderMeta.Add(this);
        }

        /// <summary>load data for given index</summary>
        public void Load(BGId entityId, int index)
        {
            // A field removed from its meta no longer owns storage, so its data is skipped.
            if (field.IsDeleted) return;
            var currentIndex = field.Meta.FindEntityIndex(entityId);
            if (currentIndex == -1) return;
            // Constant-size values are packed back to back, so the stored index alone gives the
            // slice: index 3 with size 4 starts at Offset+12.
            field.FromBytes(currentIndex, new ArraySegment<byte>(segment.Array, segment.Offset + index * field.ConstantSize, field.ConstantSize));
        }


        /// <summary>Walk by not-loaded indexes</summary>
        public void ForEachNotLoaded(Action<int> action) =>
            loaderMeta.ForEachKey(id =>
                                  {
                                      // Ids map to current positions because rows may have been
                                      // moved or deleted after saving; deleted rows give -1 and
                                      // are skipped.
                                      var index = loaderMeta.GetCurrentIndex(id);
                                      if (index == -1) return;
                                      action(index);
                                  },
                                  true);
    }

    /// <summary>
    ///     Loader for meta field(s) (which do not have constant size)
    /// </summary>
    public class BGLazyLoaderFieldVariantSize : BGLazyLoaderFieldI
    {
        private Dictionary<int, Pointer> index2Pointer;

        private readonly ArraySegment<byte> segment;

        private readonly BGField field;

        /// <summary>Field which this loader pertaining to</summary>
        public BGField Field => field;

        /// <summary>Meta which this loader pertaining to</summary>
        public BGLazyLoaderMetaI LoaderMeta => loaderMeta;

        private readonly bool fieldIsName;

        /// <summary>Loader for meta field(s) (which do not have constant size)</summary>
        public BGLazyLoaderFieldVariantSize(BGField field, ArraySegment<byte> segment, BGLazyLoaderMeta loaderMeta)
        {
            if (field.ConstantSize > 0) throw new BGException("Can not load field $ , cause it has constant size", field.Name);
            this.loaderMeta = loaderMeta;
            this.field = field;
            fieldIsName = field is BGFieldEntityName;
            this.segment = segment;
            //register
            loaderMeta.Add(this);
        }

        private readonly BGLazyLoaderMeta loaderMeta;

        /// <summary>load data for given index</summary>
        public void Load(BGId entityId, int index)
        {
            //detached from meta
            if (field.IsDeleted) return;

            //hash
            Hash();

            Pointer pointer;
            // Rows with no stored entry have no value for this field, so nothing is written and
            // the field keeps its current value.
            if (!index2Pointer.TryGetValue(index, out pointer)) return;
            // The stored index is the row's position at save time; rows may have moved or been
            // deleted since, so the value goes to the row's current index.
            var currentIndex = field.Meta.FindEntityIndex(entityId);
            if (currentIndex == -1) return;

            var currentSegment = new ArraySegment<byte>(segment.Array, pointer.Start, pointer.Count);

            //special treatment for entity name
            if (fieldIsName) ((BGFieldEntityName) field).SetEntityValue(currentIndex, BGFieldStringA.ValueFromBytes(currentSegment));
            else field.FromBytes(currentIndex, currentSegment);
        }

        /// <summary>Walk by not-loaded indexes</summary>
        public void ForEachNotLoaded(Action<int> action)
        {
            Hash();

            foreach (var kvp in index2Pointer)
            {
                var index = kvp.Key;
                var id = LoaderMeta.GetId(index);
                // Rows already loaded through another path are skipped so the action only sees
                // rows still waiting.
                if (LoaderMeta.IsLoaded(id)) continue;
                var currentIndex = LoaderMeta.GetCurrentIndex(id);
                if (currentIndex < 0) continue;
                action(currentIndex);
            }
        }


        /// <summary>init table index -> pointer</summary>
        private void Hash()
        {
            // The table is built once, on first use, and reused by every later Load and
            // ForEachNotLoaded call.
            if (index2Pointer != null) return;

            var array = segment.Array;
            // Segment layout: a 4-byte count N, then N pairs of 4-byte ints (stored index, running
            // end), then the concatenated values. E.g. N=2 with ends 5 and 12 gives values at
            // start..start+5 and start+5..start+12, counts 5 and 7.
            var count = BGFieldInt.ValueFromBytes(new ArraySegment<byte>(array, segment.Offset, 4));
            index2Pointer = new Dictionary<int, Pointer>(count);
            // With no entries the empty dictionary is kept, so every later lookup misses and Load
            // does nothing.
            if (count == 0) return;
            var offset = segment.Offset + 4;
            // Values begin right after the header: 4 bytes for the count plus 8 bytes per pair, so
            // N=3 puts the first value at Offset+4+24.
            var start = offset + count * 8;
            var delta = 0;
            for (var i = 0; i < count; i++)
            {
                var index = BGFieldInt.ValueFromBytes(new ArraySegment<byte>(array, offset, 4));
                var end = BGFieldInt.ValueFromBytes(new ArraySegment<byte>(array, offset + 4, 4));
                // Stored ends are cumulative, so each value's length is its end minus the sum of
                // earlier lengths held in delta.
                var pointer = new Pointer(start + delta, end - delta);
                index2Pointer.Add(index, pointer);
                delta += pointer.Count;
                offset += 8;
            }
        }


        /// <summary>pointer to a value inside the source segment</summary>
        private struct Pointer
        {
            internal readonly int Start;

            internal readonly int Count;

            public Pointer(int start, int count)
            {
                Start = start;
                Count = count;
            }

            public override string ToString() => Start + ":" + Count;
        }
    }

    /// <summary>
    ///     Loader for entity field meta (for given entity type), responsible for loading data for that meta
    ///     (lazy way by entity we need or by index by any request).
    /// </summary>
    public class BGLazyLoaderMeta : BGLazyLoaderMetaI
    {
        private HashSet<BGId> notLoadedSet;

        private Dictionary<BGId, int> entityId2Index;

        private Dictionary<int, BGId> index2EntityId;

        private readonly BGMetaEntity meta;

        private List<BGEntity> entities;

        private List<string> names;

        private ArraySegment<byte> namesSegment;

        private readonly List<BGLazyLoaderFieldI> loaders = new List<BGLazyLoaderFieldI>();

        public BGLazyLoaderMeta(BGMetaEntity meta, List<BGEntity> entities)
        {
            this.meta = meta;
            this.entities = entities;
        }

        private void InitDictionaries()
        {
            // Maps are keyed by the position a row had in the list passed in, which is the index
            // the field segments use.
            entityId2Index = new Dictionary<BGId, int>(entities.Count);
            index2EntityId = new Dictionary<int, BGId>(entities.Count);
            notLoadedSet = new HashSet<BGId>();
            for (var i = 0; i < entities.Count; i++)
            {
                var entity = entities[i];
                // Deleted rows never enter the maps, so they are never reported as unloaded and
                // never loaded.
                if (entity.IsDeleted) continue;
                var id = entity.Id;
                entityId2Index.Add(id, i);
                index2EntityId.Add(i, id);
                notLoadedSet.Add(id);
            }
            // The entity list is released after indexing; the maps must not be rebuilt afterwards,
            // which the null checks on entityId2Index guarantee.
            entities = null;
        }

        /// <summary>return entity id by it's index in meta</summary>
        public BGId GetId(int index)
        {
            // Maps are built lazily on the first query so construction stays cheap when no row is
            // ever touched.
            if (entityId2Index == null) InitDictionaries();
            // Throws for an index that had no live row when the maps were built.
            return index2EntityId[index];
        }


        public void Add(BGLazyLoaderFieldI loader) => loaders.Add(loader);

        /// <summary>returns true, if entity is loaded</summary>
        public bool IsLoaded(BGId id)
        {
            if (entityId2Index == null) InitDictionaries();
            return !notLoadedSet.Contains(id);
        }

        /// <summary>returns true, if entity is loaded (by it's current index)</summary>
        public bool IsLoaded(int currentEntityIndex)
        {
            // A deleted meta or out-of-range index reports loaded, so callers never try to load
            // such rows.
            if (meta.IsDeleted) return true;
            //invalid index
            if (currentEntityIndex < 0 || meta.CountEntities <= currentEntityIndex) return true;
            if (entityId2Index == null) InitDictionaries();
            return !notLoadedSet.Contains(meta[currentEntityIndex].Id);
        }


        /// <summary>loader given entity by it's id</summary>
        public void Load(BGId id)
        {
            if (meta.IsDeleted) return;
            if (entityId2Index == null) InitDictionaries();
            // Ids unknown at build time, such as rows added later, have nothing stored and are
            // ignored.
            if (!entityId2Index.TryGetValue(id, out var index)) return;
            var events = meta.Repo.Events;
            var on = events.On;
            // Change events are muted so filling stored values is not reported as user edits; the
            // previous state is restored afterwards, so nested loads keep an outer mute.
            events.On = false;
            // The id is marked loaded before the field loaders run, so a re-entrant request for
            // the same row does not load it twice.
            notLoadedSet.Remove(id);
            for (var i = 0; i < loaders.Count; i++) loaders[i].Load(id, index);
            // If a field loader throws, events stay off and the row stays marked loaded.
            events.On = on;
        }


        /// <summary>loader given entity by it's index (might be delete index)</summary>
        public void Load(int currentEntityIndex)
        {
            if (meta.IsDeleted) return;
            //invalid index
            if (currentEntityIndex < 0 || meta.CountEntities <= currentEntityIndex) return;

            // Resolves the current position to an id, since the maps use saved positions, not
            // current ones.
            Load(meta[currentEntityIndex].Id);
        }

        /// <summary>Walk all rows (or not-loaded rows)</summary>
        public void ForEachKey(Action<BGId> action, bool notLoadedOnly)
        {
            if (entityId2Index == null) InitDictionaries();
            foreach (var kvp in entityId2Index)
            {
                var id = kvp.Key;
                if (notLoadedOnly && !notLoadedSet.Contains(id)) continue;
                action(id);
            }
        }

        /// <summary>load all data</summary>
        public void LoadAll()
        {
            // Load removes ids from notLoadedSet while ForEachKey enumerates entityId2Index; only
            // the set changes, so the enumeration stays valid.
            ForEachKey(Load, true);
            // Once all rows are in, the loaders are detached from their fields so no further lazy
            // loading is attempted.
            foreach (var loader in loaders) loader.Field.Loader = null;
        }

        /// <summary>returns id, if such entry was loaded</summary>
        public bool ContainsKey(BGId id)
        {
            if (entityId2Index == null) InitDictionaries();
            // True for any live row present when the maps were built, whether or not it has been
            // loaded yet.
            return entityId2Index.ContainsKey(id);
        }

        /// <summary>returns current index (-1, if not found) by it's id</summary>
        public int GetCurrentIndex(BGId id)
        {
            //valid getter, don't throw exception
            if (meta.IsDeleted) return -1;
            return meta.FindEntityIndex(id);
        }
    }

    /// <summary>
    ///     Loader for entire Repo. Responsible for deciding on what & how will be loaded and make it happen
    /// </summary>
    public class BGLazyLoaderRepo : BGLazyLoaderRepoI
    {
        /// <param name="readAction">action, which loads the data</param>
        public BGLazyLoaderRepo(Action readAction) => this.readAction = readAction;

        /// <summary>load data</summary>
        public void Load() => readAction();

        /// <summary>action, which loads the data</summary>
        private readonly Action readAction;
    }
}
