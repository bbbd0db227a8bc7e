// Stands in for AutoCAD's drawing database (Autodesk.AutoCAD.DatabaseServices): objects kept in
// memory by handle, transactions that commit or roll back, and reading other drawings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1 }

    public enum UnitsValue
    {
        Undefined = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7,
        MicroInches = 8, Mils = 9, Yards = 10, Angstroms = 11, Nanometers = 12, Microns = 13, Decimeters = 14,
        Dekameters = 15, Hectometers = 16, Gigameters = 17, Astronomical = 18, LightYears = 19, Parsecs = 20,
    }

    public static class UnitsConverter
    {
        /// <summary>Metres in one unit, in UnitsValue's order; unitless counts as one.</summary>
        static readonly double[] Metres =
        {
            1, 0.0254, 0.3048, 1609.344, 0.001, 0.01, 1, 1000, 0.0254e-6, 0.0254e-3, 0.9144, 1e-10, 1e-9, 1e-6, 0.1,
            10, 100, 1e9, 1.495978707e11, 9.4607304725808e15, 3.0856775814913673e16,
        };

        /// <summary>What one unit of from measures in units of to.</summary>
        public static double GetConversionFactor(UnitsValue from, UnitsValue to) =>
            from == UnitsValue.Undefined || to == UnitsValue.Undefined ? 1 : Metres[(int)from] / Metres[(int)to];
    }

    public enum MeasurementValue { English = 0, Metric = 1 }

    public enum DuplicateRecordCloning { Ignore = 1, Replace = 2 }

    /// <summary>An object's name in its drawing: a number written in hex, unique per drawing.</summary>
    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
    }

    /// <summary>Points at an object of one drawing, for as long as that drawing lives.</summary>
    public struct ObjectId : IEquatable<ObjectId>
    {
        internal readonly Database db;
        internal readonly long handle;

        internal ObjectId(Database db, long handle) { this.db = db; this.handle = handle; }

        public static ObjectId Null => default(ObjectId);
        public bool IsNull => db == null;
        public bool IsErased => Object?.erased ?? false;
        public Handle Handle => new Handle(handle);

        internal DBObject Object => db?.Find(handle);

        public bool Equals(ObjectId other) => db == other.db && handle == other.handle;
        public override bool Equals(object o) => o is ObjectId id && Equals(id);
        public override int GetHashCode() => handle.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + (IsNull ? "0" : handle.ToString()) + ")";
    }

    public sealed class ObjectIdCollection : List<ObjectId>
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) : base(ids) { }
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        public void AddPoint(Point3d p)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }

        public void AddExtents(Extents3d e) { AddPoint(e.MinPoint); AddPoint(e.MaxPoint); }

        /// <summary>Nothing yet: the first point added becomes both corners.</summary>
        internal static Extents3d Empty => new Extents3d(new Point3d(1e20, 1e20, 1e20), new Point3d(-1e20, -1e20, -1e20));
        internal bool IsEmpty => MinPoint.X > MaxPoint.X;
    }

    public class ObjectEventArgs : EventArgs
    {
        public ObjectEventArgs(DBObject obj) { DBObject = obj; }
        public DBObject DBObject { get; }
    }

    public sealed class ObjectErasedEventArgs : ObjectEventArgs
    {
        public ObjectErasedEventArgs(DBObject obj, bool erased) : base(obj) { Erased = erased; }
        public bool Erased { get; }
    }

    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);
    public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);

    /// <summary>
    /// One drawing. Objects live here by handle; the symbol tables, model space and paper
    /// space are objects like any other.
    /// </summary>
    public sealed class Database : IDisposable
    {
        readonly Dictionary<long, DBObject> objects = new Dictionary<long, DBObject>();
        long next = 1;
        internal ObjectId blockTable, layerTable, textStyleTable, linetypeTable, clayer;
        Extents3d extents = Extents3d.Empty;

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            if (buildDefaultDrawing) BuildDefaults();
        }

        public TransactionManager TransactionManager { get; }
        public UnitsValue Insunits { get; set; }
        public MeasurementValue Measurement { get; set; }
        /// <summary>True while model space is the current space.</summary>
        public bool TileMode { get; set; } = true;

        public ObjectId BlockTableId => blockTable;
        public ObjectId LayerTableId => layerTable;
        public ObjectId TextStyleTableId => textStyleTable;
        public ObjectId LinetypeTableId => linetypeTable;
        public ObjectId LayerZero => Record(layerTable, "0");
        internal ObjectId ByLayerLinetype => Record(linetypeTable, "ByLayer");
        internal ObjectId ContinuousLinetype => Record(linetypeTable, "Continuous");
        internal ObjectId Textstyle => Record(textStyleTable, "Standard");
        public ObjectId CurrentSpaceId => Record(blockTable, TileMode ? BlockTableRecord.ModelSpace : BlockTableRecord.PaperSpace);

        /// <summary>The current layer: new objects go on it.</summary>
        public ObjectId Clayer
        {
            get => clayer;
            set
            {
                if (!(value.Object is LayerTableRecord) || value.db != this) throw new Exception(ErrorStatus.InvalidInput);
                clayer = value;
            }
        }

        /// <summary>EXTMIN: grows as objects are added to model space; UpdateExt measures afresh.</summary>
        public Point3d Extmin => extents.MinPoint;
        public Point3d Extmax => extents.MaxPoint;

        public event ObjectEventHandler ObjectAppended;
        public event ObjectErasedEventHandler ObjectErased;
        public event ObjectEventHandler ObjectModified;

        /// <summary>Measures EXTMIN and EXTMAX again from what model space holds now.</summary>
        public void UpdateExt(bool bestFit)
        {
            extents = Extents3d.Empty;
            if (Record(blockTable, BlockTableRecord.ModelSpace).Object is BlockTableRecord ms)
                foreach (ObjectId id in ms) Grow(id.Object as Entity);
        }

        internal void Grow(Entity e)
        {
            if (e == null || e.erased || e.owner != Record(blockTable, BlockTableRecord.ModelSpace)) return;
            var b = e.Bounds();
            if (b != null) extents.AddExtents(b.Value);
        }

        /// <summary>The object of a handle; an erased one too. Only an unknown handle is refused.</summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            if (!objects.ContainsKey(objHandle.Value)) throw new Exception(ErrorStatus.UnknownHandle);
            return new ObjectId(this, objHandle.Value);
        }

        /// <summary>Handles below this one are kept for objects read from a file.</summary>
        internal void Reserve(long handle) => next = Math.Max(next, handle);

        internal DBObject Find(long handle) => objects.TryGetValue(handle, out var o) ? o : null;
        internal IEnumerable<DBObject> Objects => objects.Values;

        /// <summary>Makes obj part of this drawing under owner; a handle already taken gets the next free one.</summary>
        internal ObjectId Add(DBObject obj, ObjectId owner, long handle = 0)
        {
            if (obj.db != null) throw new Exception(ErrorStatus.AlreadyInDb);
            if (handle <= 0 || objects.ContainsKey(handle)) handle = next;
            next = Math.Max(next, handle + 1);
            obj.db = this;
            obj.handle = handle;
            obj.owner = owner;
            objects[handle] = obj;
            TransactionManager.Created(obj);
            obj.Appended();
            ObjectAppended?.Invoke(this, new ObjectEventArgs(obj));
            return obj.ObjectId;
        }

        /// <summary>Puts back (or takes away) an object while a transaction is rolled back.</summary>
        internal void Put(long handle, DBObject obj)
        {
            if (obj == null) objects.Remove(handle);
            else objects[handle] = obj;
        }

        internal void OnErased(DBObject obj, bool erased) => ObjectErased?.Invoke(this, new ObjectErasedEventArgs(obj, erased));
        internal void OnModified(DBObject obj) => ObjectModified?.Invoke(this, new ObjectEventArgs(obj));

        internal ObjectId Record(ObjectId table, string name) =>
            (table.Object as SymbolTable)?.Find(name)?.ObjectId ?? ObjectId.Null;

        /// <summary>
        /// The tables and the records every drawing has: layer 0, the ByBlock, ByLayer and
        /// Continuous linetypes, the Standard text style, model and paper space. Missing ones
        /// are made; a drawing read from a file keeps its own.
        /// </summary>
        internal void BuildDefaults()
        {
            ObjectId Table<T>(ref ObjectId id) where T : SymbolTable, new()
            {
                if (id.IsNull) id = Add(new T(), ObjectId.Null);
                return id;
            }
            void Ensure(ObjectId table, SymbolTableRecord r)
            {
                var t = (SymbolTable)table.Object;
                if (t.Find(r.Name) == null) t.Add(r);
            }
            Ensure(Table<LinetypeTable>(ref linetypeTable), new LinetypeTableRecord { Name = "ByBlock" });
            Ensure(linetypeTable, new LinetypeTableRecord { Name = "ByLayer" });
            Ensure(linetypeTable, new LinetypeTableRecord { Name = "Continuous" });
            Ensure(Table<LayerTable>(ref layerTable), new LayerTableRecord { Name = "0", LinetypeObjectId = ContinuousLinetype });
            Ensure(Table<TextStyleTable>(ref textStyleTable), new TextStyleTableRecord { Name = "Standard", FileName = "txt" });
            Ensure(Table<BlockTable>(ref blockTable), new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            Ensure(blockTable, new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
            if (clayer.IsNull) clayer = LayerZero;
        }

        /// <summary>Reads an ASCII DXF file into this (new, empty) database.</summary>
        public void DxfIn(string fileName, string logFilename)
        {
            if (!File.Exists(fileName)) throw new Exception(ErrorStatus.FileNotFound);
            var skipped = DxfReader.Read(this, fileName);
            UpdateExt(true);
            // The log tells what the reader passed over, one kind a line.
            if (logFilename != null)
                File.WriteAllLines(logFilename, skipped.Select(kv => "skipped " + kv.Value + " " + kv.Key));
        }

        /// <summary>A .dwg is AutoCAD's own binary format, which nothing here can read.</summary>
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            if (!File.Exists(fileName)) throw new Exception(ErrorStatus.FileNotFound);
            throw new Exception(ErrorStatus.NotImplementedYet,
                "A .dwg can't be read by the AutoCAD stand-in: save the drawing as .dxf (" + Path.GetFileName(fileName) + ")");
        }

        /// <summary>Lets go of the file read; every reader here has read it whole and holds nothing open.</summary>
        public void CloseInput(bool closeFile) { }

        /// <summary>
        /// Copies objects of this drawing into another: entities into the block record id,
        /// symbol table records into the table id, with the layers, linetypes, text styles and
        /// blocks they use. A record named like one already there is kept (Ignore) or
        /// overwritten in place (Replace).
        /// </summary>
        public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping,
            DuplicateRecordCloning cloning, bool deferTranslation)
        {
            var owner = id.Object ?? throw new Exception(ErrorStatus.NullObjectId);
            var cloner = new Cloner(id.db, mapping, cloning);
            foreach (ObjectId source in identifiers)
            {
                if (source.db != this) throw new Exception(ErrorStatus.WrongDatabase);
                cloner.Clone(source.Object, owner);
            }
        }

        /// <summary>Loads a linetype from a .lin file: the file as named, or in AutoCAD's support folder.</summary>
        public void LoadLineTypeFile(string ltypeName, string fileName)
        {
            var path = File.Exists(fileName) ? fileName : Path.Combine(global::AutoCAD.StandIn.Session.SupportDir, fileName);
            if (!File.Exists(path)) throw new Exception(ErrorStatus.FileNotFound);
            var lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                // "*DASHED,Dashed __ __ __" followed by "A,12.7,-6.35".
                if (!lines[i].StartsWith("*")) continue;
                var head = lines[i].Substring(1).Split(new[] { ',' }, 2);
                if (!head[0].Trim().Equals(ltypeName, StringComparison.OrdinalIgnoreCase) || i + 1 >= lines.Length) continue;
                var table = (LinetypeTable)linetypeTable.Object;
                TransactionManager.Touch(table);
                table.Add(new LinetypeTableRecord { Name = head[0].Trim() });
                return;
            }
            throw new Exception(ErrorStatus.UndefinedLineType);
        }

        public void Dispose() { }
    }

    public enum FileOpenMode { OpenForReadAndAllShare = 3 }

    /// <summary>What one source object became in the destination drawing.</summary>
    public struct IdPair
    {
        internal IdPair(ObjectId key, ObjectId value) { Key = key; Value = value; }
        public ObjectId Key { get; }
        /// <summary>The copy, or the record of the same name that was there already and kept.</summary>
        public ObjectId Value { get; }
    }

    /// <summary>Source objects and their copies, as a clone made them.</summary>
    public sealed class IdMapping : IEnumerable, IDisposable
    {
        readonly Dictionary<ObjectId, IdPair> pairs = new Dictionary<ObjectId, IdPair>();

        public IdPair this[ObjectId key] => pairs.TryGetValue(key, out var p) ? p : throw new Exception(ErrorStatus.KeyNotFound);

        internal bool Contains(ObjectId key) => pairs.ContainsKey(key);
        internal void Add(IdPair pair) => pairs[pair.Key] = pair;
        public IEnumerator GetEnumerator() => pairs.Values.GetEnumerator();
        public void Dispose() { }
    }

    /// <summary>
    /// The work of WblockCloneObjects: each object is copied field by field, the objects it
    /// owns are copied with it, and every other object it names is looked up or copied.
    /// </summary>
    sealed class Cloner
    {
        readonly Database dest;
        readonly IdMapping map;
        readonly DuplicateRecordCloning cloning;

        public Cloner(Database dest, IdMapping map, DuplicateRecordCloning cloning)
        {
            this.dest = dest; this.map = map; this.cloning = cloning;
        }

        public ObjectId Clone(DBObject source, DBObject owner)
        {
            if (source == null) return ObjectId.Null;
            if (map.Contains(source.ObjectId)) return map[source.ObjectId].Value;

            if (source is SymbolTableRecord record)
            {
                var table = owner as SymbolTable ?? (SymbolTable)TableOf(record).Object;
                var existing = table.Find(record.Name);
                // Model and paper space are never copied over: their contents are the drawing.
                bool keep = existing != null && (cloning != DuplicateRecordCloning.Replace
                    || record is BlockTableRecord b && b.IsLayout);
                if (keep)
                {
                    map.Add(new IdPair(source.ObjectId, existing.ObjectId));
                    return existing.ObjectId;
                }
                var copy = Fresh(source);
                if (existing != null)
                {
                    // Replace: the copy takes the place (and the handle) of the record there, so
                    // everything that named the old one now names the copy.
                    foreach (var child in existing.Owned().ToList()) child.Erase();
                    dest.TransactionManager.Touch(existing);
                    copy.db = dest; copy.handle = existing.handle; copy.owner = existing.owner;
                    dest.Put(existing.handle, copy);
                }
                else table.Adopt(copy);
                return Finish(source, copy);
            }

            var entity = Fresh(source);
            owner.Adopt(entity);
            return Finish(source, entity);
        }

        /// <summary>A field-by-field copy, not yet in any drawing, its owned lists emptied to be filled again.</summary>
        DBObject Fresh(DBObject source)
        {
            var copy = source.Copy();
            copy.db = null; copy.handle = 0; copy.owner = ObjectId.Null; copy.erased = false;
            foreach (var f in DBObject.FieldsOf(copy.GetType()).Where(DBObject.IsOwned))
                ((IList)f.GetValue(copy)).Clear();
            return copy;
        }

        ObjectId Finish(DBObject source, DBObject copy)
        {
            map.Add(new IdPair(source.ObjectId, copy.ObjectId));
            foreach (var f in DBObject.FieldsOf(copy.GetType()))
            {
                if (f.Name == nameof(DBObject.owner)) continue;
                if (f.FieldType == typeof(ObjectId))
                    f.SetValue(copy, Reference((ObjectId)f.GetValue(copy)));
                else if (DBObject.IsOwned(f))
                    foreach (ObjectId child in (IList)f.GetValue(source)) { if (!child.IsErased) Clone(child.Object, copy); }
                else if (f.GetValue(copy) is List<ObjectId> ids)
                    for (int i = 0; i < ids.Count; i++) ids[i] = Reference(ids[i]);
            }
            return copy.ObjectId;
        }

        /// <summary>A named record comes along (or is matched by name); anything else not copied is dropped.</summary>
        ObjectId Reference(ObjectId id)
        {
            if (id.IsNull || id.db == dest) return id;
            if (map.Contains(id)) return map[id].Value;
            return id.Object is SymbolTableRecord r ? Clone(r, null) : ObjectId.Null;
        }

        ObjectId TableOf(SymbolTableRecord r) =>
            r is LayerTableRecord ? dest.LayerTableId : r is LinetypeTableRecord ? dest.LinetypeTableId
            : r is TextStyleTableRecord ? dest.TextStyleTableId : r is BlockTableRecord ? dest.BlockTableId
            : throw new Exception(ErrorStatus.NotApplicable);
    }

    /// <summary>
    /// Work on a drawing that commits as one or rolls back as one: an abort takes away the
    /// objects it added and puts back every object it opened for write as it was.
    /// </summary>
    public class Transaction : IDisposable
    {
        readonly TransactionManager manager;
        internal readonly Dictionary<long, DBObject> before = new Dictionary<long, DBObject>();
        internal readonly HashSet<long> created = new HashSet<long>();
        bool done;

        internal Transaction(TransactionManager manager) { this.manager = manager; }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            var obj = id.Object ?? throw new Exception(id.IsNull ? ErrorStatus.NullObjectId : ErrorStatus.UnknownHandle);
            if (obj.erased && !openErased) throw new Exception(ErrorStatus.WasErased);
            if (mode == OpenMode.ForWrite) obj.db.TransactionManager.Touch(obj);
            return obj;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (obj.db == null) throw new Exception(ErrorStatus.NoDatabase);
            if (add) created.Add(obj.handle);
        }

        internal void Touch(DBObject obj)
        {
            if (!created.Contains(obj.handle) && !before.ContainsKey(obj.handle)) before[obj.handle] = obj.Copy();
        }

        public void Commit()
        {
            if (done) return;
            done = true;
            var db = manager.Database;
            var outer = manager.Pop(this);
            if (outer != null)
            {
                // An inner transaction's work becomes the outer one's, to commit or roll back with it.
                foreach (var kv in before) if (!outer.before.ContainsKey(kv.Key)) outer.before[kv.Key] = kv.Value;
                outer.created.UnionWith(created);
                return;
            }
            foreach (var handle in before.Keys)
            {
                var obj = db.Find(handle);
                if (obj != null && !obj.erased) db.OnModified(obj);
            }
            // Model space's extents grow by what was added or changed there.
            foreach (var handle in created.Concat(before.Keys))
                db.Grow(db.Find(handle) as Entity);
        }

        public void Abort()
        {
            if (done) return;
            done = true;
            var db = manager.Database;
            manager.Pop(this);
            foreach (var handle in created) db.Put(handle, null);
            foreach (var kv in before) db.Put(kv.Key, kv.Value);
        }

        public void Dispose() { if (!done) Abort(); }
    }

    public sealed class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(TransactionManager manager) : base(manager) { }
    }

    public sealed class TransactionManager
    {
        readonly List<Transaction> stack = new List<Transaction>();

        internal TransactionManager(Database db) { Database = db; }

        internal Database Database { get; }
        internal Transaction TopTransaction => stack.Count == 0 ? null : stack[stack.Count - 1];

        public Transaction StartTransaction() => Push(new Transaction(this));
        public OpenCloseTransaction StartOpenCloseTransaction() => (OpenCloseTransaction)Push(new OpenCloseTransaction(this));

        Transaction Push(Transaction t) { stack.Add(t); return t; }

        /// <summary>Ends t; the transaction under it, if any, is returned.</summary>
        internal Transaction Pop(Transaction t)
        {
            stack.Remove(t);
            return TopTransaction;
        }

        /// <summary>About to change obj: the newest transaction keeps how it was.</summary>
        internal void Touch(DBObject obj) => TopTransaction?.Touch(obj);

        internal void Created(DBObject obj)
        {
            TopTransaction?.created.Add(obj.handle);
        }
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) => db.Record(db.BlockTableId, BlockTableRecord.ModelSpace);
    }
}
