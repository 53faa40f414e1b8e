/*
 * Builds the fixture for the lazy loader tests: one meta with hp, title and name fields and four
 * entities. It also holds a repo loader whose read action runs only when Load is called. That
 * action creates a BGLazyLoaderMeta over the stored rows and one loader per field. The hp bytes
 * are packed back to back, while titles and names go through VariableSize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BansheeGz.BGDatabase;

namespace BGLazyLoader.Tests
{
    /// <summary>One meta with four saved rows; the repo loader's read action creates the loaders and hands them to the fields</summary>
    internal sealed class SavedRows
    {
        public readonly BGRepo Repo = new BGRepo();

        public readonly BGMetaEntity Meta;

        public readonly BGFieldInt Hp;

        public readonly BGFieldStringA Title;

        public readonly BGFieldEntityName Name;

        public readonly List<BGEntity> Entities = new List<BGEntity>();

        public readonly BGLazyLoaderRepo RepoLoader;

        /// <summary>
        /// This stays null until RepoLoader.Load runs the read action.
        /// </summary>
        public BGLazyLoaderMeta LoaderMeta;

        public SavedRows()
        {
            Meta = new BGMetaEntity(Repo);
            Hp = new BGFieldInt(Meta, "hp");
            Title = new BGFieldStringA(Meta, "title");
            Name = new BGFieldEntityName(Meta, "name");
            for (var i = 0; i < 4; i++) Entities.Add(Meta.NewEntity(BGId.NewId));
            RepoLoader = new BGLazyLoaderRepo(() =>
            {
                // A copy is passed, so the loader keeps its own list of the four stored rows.
                LoaderMeta = new BGLazyLoaderMeta(Meta, new List<BGEntity>(Entities));
                // These bytes are written by BitConverter, in the byte order that
                // BGFieldInt.ValueFromBytes reads back.
                var hpBytes = new[] { 10, 20, 30, 40 }.SelectMany(BitConverter.GetBytes).ToArray();
                Hp.Loader = new BGLazyLoaderFieldConstantSize(Hp, new ArraySegment<byte>(hpBytes), LoaderMeta);
                // row 2 has no stored title
                Title.Loader = new BGLazyLoaderFieldVariantSize(Title, VariableSize((0, "a"), (1, "héros"), (3, "d")), LoaderMeta);
                Name.Loader = new BGLazyLoaderFieldVariantSize(Name, VariableSize((0, "n0"), (1, "n1"), (2, "n2"), (3, "n3")), LoaderMeta);
            });
        }

        /// <summary>rows whose repo loader has run</summary>
        public static SavedRows Loaded()
        {
            var rows = new SavedRows();
            rows.RepoLoader.Load();
            return rows;
        }

        /// <summary>count, (stored index, running end) pairs, then the values; at offset 3 of a larger array</summary>
        private static ArraySegment<byte> VariableSize(params (int index, string value)[] entries)
        {
            // Three filler bytes put the returned segment at a nonzero Offset.
            var bytes = new List<byte> { 0xFF, 0xFF, 0xFF };
            bytes.AddRange(BitConverter.GetBytes(entries.Length));
            var values = new List<byte>();
            foreach (var (index, value) in entries)
            {
                values.AddRange(Encoding.UTF8.GetBytes(value));
                bytes.AddRange(BitConverter.GetBytes(index));
                // Each end is the running byte total. For a, héros, d the ends are 1, 7 and 8,
                // since é takes two UTF-8 bytes.
                bytes.AddRange(BitConverter.GetBytes(values.Count));
            }

            bytes.AddRange(values);
            return new ArraySegment<byte>(bytes.ToArray(), 3, bytes.Count - 3);
        }
    }
}
