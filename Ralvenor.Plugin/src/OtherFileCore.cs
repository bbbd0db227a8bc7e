/*
 * Reads another DWG or DXF into an in-memory Database through Open and answers with Json-shaped
 * dictionaries whose numbers are double. Inspect tallies model-space entities by DXF class name
 * and layer, samples texts, and lists layers and blocks with their attribute tags and extents.
 * ImportBlocks and ImportEntities first choose ObjectIds inside open-close transactions on the
 * source, end those transactions, and only then copy the chosen objects into the target with
 * WblockCloneObjects. Every method disposes the source database on all paths, and only
 * ImportBlocks and ImportEntities write, into the target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Ralvenor.Core;

namespace Ralvenor.Plugin
{
    static partial class Acad
    {
        /// <summary>
        /// Another drawing, read into a side database that no window shows: inspected, or its
        /// blocks and objects copied into this one. The other file is only ever read.
        /// </summary>
        static class OtherFileCore
        {
            /// <summary>What is in the file: units, extents, layers, blocks, counts and some of its texts.</summary>
            public static Dictionary<string, object> Inspect(string file)
            {
                // Open hands over a database the caller must dispose; these using blocks release
                // the transaction first, then the database, on every path.
                using (var db = Open(file))
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var byType = new SortedDictionary<string, int>();
                    var onLayer = new SortedDictionary<string, int>();
                    var texts = new List<object>();
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    foreach (ObjectId id in ms)
                    {
                        if (!(tr.GetObject(id, OpenMode.ForRead) is Entity e)) continue;
                        // The DXF class name, such as LINE or LWPOLYLINE, is the key of by_type.
                        string type = e.GetRXClass().DxfName;
                        byType[type] = byType.TryGetValue(type, out var t) ? t + 1 : 1;
                        onLayer[e.Layer] = onLayer.TryGetValue(e.Layer, out var l) ? l + 1 : 1;
                        // A sample, not the whole file: 50 distinct texts of at most 200 characters.
                        string text = (e as MText)?.Text ?? (e as DBText)?.TextString;
                        // The count is checked before trimming and cutting to 200 characters, and
                        // duplicates are compared after the cut, case-sensitively; blank texts
                        // never enter the sample.
                        if (texts.Count < 50 && !string.IsNullOrWhiteSpace(text))
                        {
                            text = text.Trim();
                            if (text.Length > 200) text = text.Substring(0, 200);
                            if (!texts.Contains(text)) texts.Add(text);
                        }
                    }

                    // Only the first 200 layers are listed; each count comes from the model-space
                    // tally, so a layer used only inside blocks or on layouts shows 0.
                    var layers = new List<object>();
                    foreach (ObjectId id in (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))
                    {
                        if (layers.Count >= 200) break;
                        var layer = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        layers.Add(Json.Obj(
                            "name", layer.Name,
                            "objects", (double)(onLayer.TryGetValue(layer.Name, out int n) ? n : 0)));
                    }

                    var blocks = new List<object>();
                    foreach (ObjectId id in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                    {
                        if (blocks.Count >= 200) break;
                        var block = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        // Refused blocks are passed over and do not count toward the 200.
                        if (Refused(block)) continue;
                        var tags = new List<object>();
                        int objects = 0;
                        Extents3d? extents = null;
                        foreach (ObjectId eid in block)
                        {
                            if (!(tr.GetObject(eid, OpenMode.ForRead) is Entity e)) continue;
                            objects++;
                            if (e is AttributeDefinition ad) tags.Add(ad.Tag);
                            try
                            {
                                var x = e.GeometricExtents;
                                // Extents3d is a struct inside a nullable, so it is copied out,
                                // grown with AddExtents and stored back; calling AddExtents on
                                // extents.Value would change only a temporary copy.
                                if (extents == null) extents = x;
                                else { var all = extents.Value; all.AddExtents(x); extents = all; }
                            }
                            catch (Autodesk.AutoCAD.Runtime.Exception) { } // no extents (empty text)
                        }
                        // Counts are stored as double, the type Json.Parse gives for numbers.
                        var b = Json.Obj("name", block.Name, "attributes", tags, "objects", (double)objects);
                        if (extents != null) b["extents"] = new List<object> { P(extents.Value.MinPoint), P(extents.Value.MaxPoint) };
                        blocks.Add(b);
                    }

                    // objects is the number of model-space entities, the sum of by_type.
                    var result = Json.Obj(
                        "file", Path.GetFileName(file),
                        "units", Units(db.Insunits),
                        "objects", (double)byType.Values.Sum(),
                        "by_type", byType.ToDictionary(kv => kv.Key, kv => (object)(double)kv.Value),
                        "by_layer", onLayer.ToDictionary(kv => kv.Key, kv => (object)(double)kv.Value),
                        "layers", layers,
                        "blocks", blocks,
                        "texts", texts);
                    // As in inspect_drawing: an empty model space has no extents to tell.
                    if (byType.Count > 0)
                        result["extents"] = new List<object> { P(db.Extmin), P(db.Extmax) };
                    tr.Commit();
                    return result;
                }
            }

            /// <summary>
            /// Copy block definitions by name. A block of the same name here is kept unless replace;
            /// layouts, anonymous and external-reference blocks are refused.
            /// </summary>
            public static Dictionary<string, object> ImportBlocks(Database db, string file, List<string> names, bool replace)
            {
                var imported = new List<object>(); var kept = new List<object>();
                var missing = new List<object>(); var refused = new List<object>();
                using (var source = Open(file))
                {
                    var ids = new ObjectIdCollection();
                    using (var tr = source.TransactionManager.StartOpenCloseTransaction())
                    using (var here = db.TransactionManager.StartOpenCloseTransaction())
                    {
                        var table = (BlockTable)tr.GetObject(source.BlockTableId, OpenMode.ForRead);
                        var ours = (BlockTable)here.GetObject(db.BlockTableId, OpenMode.ForRead);
                        // Names are deduplicated ignoring case, as block names are, and each lands
                        // in one list, tested as missing, refused, kept, imported in that order.
                        // The lists hold the file's own spelling, except missing, which holds the
                        // name as asked.
                        foreach (var name in names.Distinct(StringComparer.OrdinalIgnoreCase))
                        {
                            if (!table.Has(name)) { missing.Add(name); continue; }
                            var block = (BlockTableRecord)tr.GetObject(table[name], OpenMode.ForRead);
                            if (Refused(block)) refused.Add(block.Name);
                            else if (ours.Has(name) && !replace) kept.Add(block.Name);
                            else { ids.Add(block.ObjectId); imported.Add(block.Name); }
                        }
                        // Both transactions only read; ids holds the chosen definitions once they
                        // end, and the clone below runs outside them.
                        tr.Commit();
                        here.Commit();
                    }
                    // Replace overwrites a definition of the same name here and Ignore keeps it,
                    // and the rule also covers the layers, styles and nested blocks the copies
                    // bring along. The result's unit_factor converts file units to these:
                    // millimetres into a drawing in metres gives 0.001.
                    if (ids.Count > 0)
                        using (var mapping = new IdMapping())
                            source.WblockCloneObjects(ids, db.BlockTableId, mapping,
                                replace ? DuplicateRecordCloning.Replace : DuplicateRecordCloning.Ignore, false);
                    // What one unit of the other file is here: inserting at this scale keeps real sizes.
                    return Json.Obj(
                        "imported", imported, "kept", kept, "missing", missing, "refused", refused,
                        "units", Units(source.Insunits), "units_here", Units(db.Insunits),
                        "unit_factor", UnitsConverter.GetConversionFactor(source.Insunits, db.Insunits));
                }
            }

            /// <summary>
            /// Copy model-space objects that match every filter given (an empty list filters nothing)
            /// into spaceId at the same coordinates; at most limit of them (default 2000, max 20000).
            /// </summary>
            public static Dictionary<string, object> ImportEntities(Database db, ObjectId spaceId, string file,
                List<string> layers, List<string> types, List<string> handles, int limit)
            {
                // A limit of 0 or less means 2000; anything over 20000 is cut to 20000.
                limit = limit <= 0 ? 2000 : Math.Min(limit, 20000);
                // Layer, type and handle filters ignore case, so handle 1a matches 1A; each list
                // must be non-null, as a HashSet built from null throws.
                var onLayers = new HashSet<string>(layers, StringComparer.OrdinalIgnoreCase);
                var ofTypes = new HashSet<string>(types, StringComparer.OrdinalIgnoreCase);
                var withHandles = new HashSet<string>(handles, StringComparer.OrdinalIgnoreCase);
                using (var source = Open(file))
                {
                    var ids = new ObjectIdCollection();
                    int matched = 0;
                    using (var tr = source.TransactionManager.StartOpenCloseTransaction())
                    {
                        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(source), OpenMode.ForRead);
                        foreach (ObjectId id in ms)
                        {
                            if (!(tr.GetObject(id, OpenMode.ForRead) is Entity e)) continue;
                            if (onLayers.Count > 0 && !onLayers.Contains(e.Layer)) continue;
                            if (ofTypes.Count > 0 && !ofTypes.Contains(e.GetRXClass().DxfName)) continue;
                            if (withHandles.Count > 0 && !withHandles.Contains(e.Handle.ToString())) continue;
                            // matched keeps counting past the limit, so the result shows what was
                            // left behind: 2500 matches with the default give count 2000 and
                            // matched 2500, the first in model-space order taken.
                            if (++matched <= limit) ids.Add(id);
                        }
                        tr.Commit();
                    }
                    using (var mapping = new IdMapping())
                    {
                        // Layers, styles and blocks the objects use come along; ones already here are kept.
                        if (ids.Count > 0)
                            source.WblockCloneObjects(ids, spaceId, mapping, DuplicateRecordCloning.Ignore, false);
                        // mapping turns each source id into its copy's id, so the handles returned
                        // belong to the new objects in this drawing, in model-space order.
                        return Json.Obj(
                            "count", (double)ids.Count,
                            "matched", (double)matched,
                            "handles", ids.Cast<ObjectId>().Select(id => (object)mapping[id].Value.Handle.ToString()).ToList());
                    }
                }
            }

            /// <summary>A .dxf or .dwg read into a database of its own, for reading only.</summary>
            static Database Open(string file)
            {
                // An empty database with no default drawing and no document, filled by the read
                // below.
                var db = new Database(false, true);
                try
                {
                    // Any extension but .dxf, in any letter case, is read as DWG.
                    if (Path.GetExtension(file).Equals(".dxf", StringComparison.OrdinalIgnoreCase)) db.DxfIn(file, null);
                    else
                    {
                        // OpenForReadAndAllShare lets other programs keep the file open while it
                        // is read here.
                        db.ReadDwgFile(file, FileOpenMode.OpenForReadAndAllShare, true, null);
                        // Everything is read now, so the file is let go at once.
                        db.CloseInput(true);
                    }
                    return db;
                }
                catch
                {
                    // Without this a failed read would leave an undisposed database behind; throw
                    // rethrows the original exception.
                    db.Dispose();
                    throw;
                }
            }

            /// <summary>Layouts, anonymous blocks and external references are no blocks to copy.</summary>
            static bool Refused(BlockTableRecord block) =>
                block.IsLayout || block.IsAnonymous || block.IsFromExternalReference || block.IsDependent;
        }
    }
}
