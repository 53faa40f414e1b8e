using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BansheeGz.BGDatabase;

// One table of heroes whose stored values are loaded only when a row is first needed.
var repo = new BGRepo();
var meta = new BGMetaEntity(repo);
var hp = new BGFieldInt(meta, "hp");
var title = new BGFieldStringA(meta, "title");
var name = new BGFieldEntityName(meta, "name");
var entities = Enumerable.Range(0, 4).Select(_ => meta.NewEntity(BGId.NewId)).ToList();

// Constant size: the values back to back.
var hpSegment = new[] { 120, 80, 95, 60 }.SelectMany(BitConverter.GetBytes).ToArray();
// Variable size: the count, the (stored index, running end) pairs, then the values.
byte[] VariableSize(params (int index, string value)[] entries)
{
    var header = new List<byte>(BitConverter.GetBytes(entries.Length));
    var values = new List<byte>();
    foreach (var (index, value) in entries)
    {
        values.AddRange(Encoding.UTF8.GetBytes(value));
        header.AddRange(BitConverter.GetBytes(index).Concat(BitConverter.GetBytes(values.Count)));
    }
    return header.Concat(values).ToArray();
}
var titleSegment = VariableSize((0, "Knight"), (1, "Archer"), (3, "Mage")); // row 2 has no title
var nameSegment = VariableSize((0, "Arthur"), (1, "Robin"), (2, "Bard"), (3, "Merlin"));

BGLazyLoaderMeta loaderMeta = null;
new BGLazyLoaderRepo(() =>
{
    loaderMeta = new BGLazyLoaderMeta(meta, entities);
    hp.Loader = new BGLazyLoaderFieldConstantSize(hp, new ArraySegment<byte>(hpSegment), loaderMeta);
    title.Loader = new BGLazyLoaderFieldVariantSize(title, new ArraySegment<byte>(titleSegment), loaderMeta);
    name.Loader = new BGLazyLoaderFieldVariantSize(name, new ArraySegment<byte>(nameSegment), loaderMeta);
}).Load();

void PrintLoaded() => Console.WriteLine("loaded rows: [" + string.Join(", ", Enumerable.Range(0, meta.CountEntities).Where(i => loaderMeta.IsLoaded(i))) + "]");

PrintLoaded();
Console.WriteLine($"row 1: {name[1]}, {title[1]}, hp {hp[1]}");
PrintLoaded();
loaderMeta.LoadAll();
for (var i = 0; i < meta.CountEntities; i++) Console.WriteLine($"row {i}: {name[i]}, {title[i] ?? "-"}, hp {hp[i]}");
