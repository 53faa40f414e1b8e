/*
 * Checks lazy loading of the rows built by SavedRows. Reading or setting a value loads just that
 * row, by index or by id, with change events held back. LoadAll loads every live row and clears
 * each field's Loader. Deleted entities shift current indexes, and deleted fields and metas are
 * skipped. Each test starts from a fresh SavedRows, so no state is shared between them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BansheeGz.BGDatabase;
using Xunit;

namespace BGLazyLoader.Tests
{
    public class BGLazyLoaderTests
    {
        [Fact]
        public void ReadingAValueLoadsThatRowOnlyWithEventsMuted()
        {
            var rows = SavedRows.Loaded();
            var changes = new List<(BGField, int)>();
            // Loading stores values through the field setters, which fire FieldChanged, so this
            // list shows whether loading lets events out.
            rows.Repo.Events.FieldChanged += (field, index) => changes.Add((field, index));

            Assert.Equal("héros", rows.Title[1]);
            Assert.Equal(20, rows.Hp[1]);
            Assert.Equal("n1", rows.Name[1]);
            Assert.Equal("n1", rows.Entities[1].Name);
            // Loading row 1 stored three values, yet no event came out and On is still true
            // afterwards.
            Assert.Empty(changes);
            Assert.True(rows.Repo.Events.On);
            Assert.False(rows.LoaderMeta.IsLoaded(0));
            Assert.False(rows.LoaderMeta.IsLoaded(2));

            // setting loads the row first, so the stored value does not overwrite it later
            rows.Hp[2] = 7;
            Assert.Equal(7, rows.Hp[2]);
            Assert.Equal("n2", rows.Name[2]);
            // Only the explicit set is reported; the load of row 2 it triggered stays silent.
            Assert.Equal(new[] { ((BGField) rows.Hp, 2) }, changes);

            // an outer mute is kept
            rows.Repo.Events.On = false;
            // With On already false, loading row 3 must leave it false.
            Assert.Equal("d", rows.Title[3]);
            Assert.False(rows.Repo.Events.On);
        }

        [Fact]
        public void LoadByIdOrIndexFillsTheRowAtItsCurrentIndex()
        {
            var rows = SavedRows.Loaded();
            var loaderMeta = rows.LoaderMeta;
            // Deleting entity 0 moves the others up one index, so stored row 3 now sits at current
            // index 2.
            rows.Entities[0].Delete();

            loaderMeta.Load(rows.Entities[3].Id);
            Assert.True(loaderMeta.IsLoaded(2));
            Assert.Equal(40, rows.Hp[2]);
            Assert.Equal("d", rows.Title[2]);
            Assert.Equal("n3", rows.Name[2]);

            // row 2 was saved without a title
            loaderMeta.Load(1);
            Assert.Equal(30, rows.Hp[1]);
            Assert.Null(rows.Title[1]);

            // Each of these is expected to load nothing: the deleted entity's id, an id never
            // stored, index 3 (past the three live rows) and -1.
            loaderMeta.Load(rows.Entities[0].Id);
            loaderMeta.Load(BGId.NewId);
            loaderMeta.Load(3);
            loaderMeta.Load(-1);
            Assert.False(loaderMeta.IsLoaded(0));

            // With the title field deleted, loading stored row 1 at current index 0 still fills hp
            // but leaves the title unset.
            rows.Title.Delete();
            loaderMeta.Load(rows.Entities[1].Id);
            Assert.Equal(20, rows.Hp[0]);
            Assert.Null(rows.Title[0]);

            var other = SavedRows.Loaded();
            other.Meta.Delete();
            other.LoaderMeta.Load(0);
            other.LoaderMeta.Load(other.Entities[0].Id);
            Assert.False(other.LoaderMeta.IsLoaded(other.Entities[0].Id));
        }

        [Fact]
        public void LoadAllLoadsEveryLiveRowAndDetachesTheLoaders()
        {
            var rows = SavedRows.Loaded();
            // Stored row 1 is deleted, so LoadAll must skip it.
            rows.Entities[1].Delete();

            rows.LoaderMeta.LoadAll();

            Assert.All(new BGField[] { rows.Hp, rows.Title, rows.Name }, field => Assert.Null(field.Loader));
            Assert.Equal(new[] { 10, 30, 40 }, Enumerable.Range(0, 3).Select(i => rows.Hp[i]));
            Assert.Equal(new[] { "a", null, "d" }, Enumerable.Range(0, 3).Select(i => rows.Title[i]));
            Assert.Equal(new[] { "n0", "n2", "n3" }, Enumerable.Range(0, 3).Select(i => rows.Name[i]));
        }

        [Fact]
        public void ReportsLoadingState()
        {
            var rows = SavedRows.Loaded();
            var loaderMeta = rows.LoaderMeta;

            Assert.Equal(rows.Entities[2].Id, loaderMeta.GetId(2));
            loaderMeta.Load(1);
            Assert.True(loaderMeta.IsLoaded(rows.Entities[1].Id));
            Assert.True(loaderMeta.IsLoaded(1));
            Assert.False(loaderMeta.IsLoaded(rows.Entities[2].Id));
            Assert.False(loaderMeta.IsLoaded(2));
            // Indexes outside the live rows, here 4 and -1, report as loaded, so EnsureLoaded
            // never tries to load them.
            Assert.True(loaderMeta.IsLoaded(4));
            Assert.True(loaderMeta.IsLoaded(-1));
            Assert.True(loaderMeta.ContainsKey(rows.Entities[3].Id));
            Assert.False(loaderMeta.ContainsKey(BGId.NewId));

            rows.Entities[0].Delete();
            // The deleted row answers -1. IsLoaded(0) stays true because stored row 1, loaded
            // above, moved to index 0.
            Assert.Equal(0, loaderMeta.GetCurrentIndex(rows.Entities[1].Id));
            Assert.Equal(-1, loaderMeta.GetCurrentIndex(rows.Entities[0].Id));
            Assert.True(loaderMeta.IsLoaded(0));
        }

        [Fact]
        public void ForEachNotLoadedWalksTheCurrentIndexesOfWaitingRows()
        {
            var rows = SavedRows.Loaded();
            rows.LoaderMeta.Load(0);
            // Stored rows 2 and 3 still wait, and they are reported at their current indexes 1 and
            // 2.
            rows.Entities[1].Delete();

            var hpWaiting = new List<int>();
            rows.Hp.Loader.ForEachNotLoaded(hpWaiting.Add);
            var titleWaiting = new List<int>();
            rows.Title.Loader.ForEachNotLoaded(titleWaiting.Add);

            // The title loader reports only index 2, since stored row 2 (now at index 1) has no
            // title.
            Assert.Equal(new[] { 1, 2 }, hpWaiting.OrderBy(i => i));
            Assert.Equal(new[] { 2 }, titleWaiting);
        }

        [Fact]
        public void RepoLoaderRunsItsReadAction()
        {
            var rows = new SavedRows();
            Assert.Null(rows.Hp.Loader);

            rows.RepoLoader.Load();

            Assert.Same(rows.LoaderMeta, rows.Hp.Loader.LoaderMeta);
            Assert.Same(rows.LoaderMeta, rows.Name.Loader.LoaderMeta);
        }

        [Fact]
        public void FieldLoadersRefuseAFieldOfTheOtherKind()
        {
            var rows = new SavedRows();
            var loaderMeta = new BGLazyLoaderMeta(rows.Meta, rows.Entities);
            var segment = new ArraySegment<byte>(new byte[4]);

            // Title has ConstantSize 0 and hp has 4, so each loader is handed the wrong kind of
            // field.
            var constant = Assert.Throws<BGException>(() => new BGLazyLoaderFieldConstantSize(rows.Title, segment, loaderMeta));
            var variant = Assert.Throws<BGException>(() => new BGLazyLoaderFieldVariantSize(rows.Hp, segment, loaderMeta));

            Assert.Equal("Can not load field title , cause it does not have constant size", constant.Message);
            Assert.Equal("Can not load field hp , cause it has constant size", variant.Message);
        }
    }
}
