// Stands in for AutoCAD's database objects (Autodesk.AutoCAD.DatabaseServices): the object base,
// the symbol tables and their records (blocks, layers, text styles, linetypes) and draw order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>Marks a list of ids whose objects belong to this one: erased and copied with it.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    sealed class OwnedAttribute : Attribute { }

    public abstract class DBObject : RXObject
    {
        internal Database db;
        internal long handle;
        internal ObjectId owner;
        internal bool erased;

        public ObjectId ObjectId => db == null ? ObjectId.Null : new ObjectId(db, handle);
        public Handle Handle => new Handle(handle);

        public void Erase() => Erase(true);

        /// <summary>Erases (or with false, brings back) the object and what it owns.</summary>
        public void Erase(bool erasing)
        {
            if (erased == erasing) return;
            db?.TransactionManager.Touch(this);
            foreach (var child in Owned().ToList()) child.Erase(erasing);
            erased = erasing;
            db?.OnErased(this, erasing);
        }

        /// <summary>From read to write: the transaction remembers the object as it was.</summary>
        public void UpgradeOpen() => db?.TransactionManager.Touch(this);

        /// <summary>Called once the object has joined a drawing.</summary>
        internal virtual void Appended() { }

        /// <summary>Takes child into this object's own list (entities of a block, attributes of a reference …).</summary>
        internal ObjectId Adopt(DBObject child, long handle = 0)
        {
            var children = Children;
            db.TransactionManager.Touch(this);
            var id = db.Add(child, ObjectId, handle);
            children.Add(id);
            return id;
        }

        /// <summary>The list Adopt adds to; an object without one takes no children.</summary>
        internal virtual List<ObjectId> Children => throw new Exception(ErrorStatus.NotApplicable);

        internal IEnumerable<DBObject> Owned() =>
            FieldsOf(GetType()).Where(IsOwned).SelectMany(f => ((IList)f.GetValue(this)).Cast<ObjectId>())
                .Select(id => id.Object).Where(o => o != null);

        /// <summary>A copy with lists of its own, so changing one leaves the other as it was.</summary>
        internal DBObject Copy()
        {
            var copy = (DBObject)MemberwiseClone();
            foreach (var f in FieldsOf(GetType()))
                if (f.GetValue(this) is IList list && !(list is Array))
                {
                    var fresh = (IList)Activator.CreateInstance(list.GetType());
                    foreach (var item in list) fresh.Add(item);
                    f.SetValue(copy, fresh);
                }
            return copy;
        }

        internal static IEnumerable<FieldInfo> FieldsOf(Type t)
        {
            for (; t != typeof(RXObject); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return f;
        }

        internal static bool IsOwned(FieldInfo f) => f.IsDefined(typeof(OwnedAttribute), false);
    }

    /// <summary>A table of named records; names compare without regard to case.</summary>
    public abstract class SymbolTable : DBObject, IEnumerable
    {
        [Owned] internal List<ObjectId> records = new List<ObjectId>();

        public bool Has(string key) => Find(key) != null;

        public ObjectId this[string key] => Find(key)?.ObjectId ?? throw new Exception(ErrorStatus.KeyNotFound);

        public ObjectId Add(SymbolTableRecord value)
        {
            if (db == null) throw new Exception(ErrorStatus.NoDatabase);
            if (string.IsNullOrEmpty(value.Name)) throw new Exception(ErrorStatus.InvalidInput);
            if (Find(value.Name) != null) throw new Exception(ErrorStatus.DuplicateRecordName);
            return Adopt(value);
        }

        internal override List<ObjectId> Children => records;

        internal SymbolTableRecord Find(string name) =>
            records.Select(id => id.Object as SymbolTableRecord)
                .FirstOrDefault(r => r != null && !r.erased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        public SymbolTableEnumerator GetEnumerator() => new SymbolTableEnumerator(records.Where(id => !id.IsErased).ToList());
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Walks a list of ids taken when the walk began.</summary>
    public class SymbolTableEnumerator : IEnumerator
    {
        readonly List<ObjectId> ids;
        int at = -1;

        internal SymbolTableEnumerator(List<ObjectId> ids) { this.ids = ids; }

        public ObjectId Current => ids[at];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++at < ids.Count;
        public void Reset() => at = -1;
    }

    public sealed class BlockTableRecordEnumerator : SymbolTableEnumerator
    {
        internal BlockTableRecordEnumerator(List<ObjectId> ids) : base(ids) { }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; } = "";
        /// <summary>A record an external reference brought, named "XREF|NAME".</summary>
        public bool IsDependent => Name.Contains("|");
    }

    public sealed class BlockTable : SymbolTable { }
    public sealed class LayerTable : SymbolTable { }
    public sealed class TextStyleTable : SymbolTable { }
    public sealed class LinetypeTable : SymbolTable { }

    [DxfName("BLOCK_RECORD")]
    public class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";

        [Owned] internal List<ObjectId> entities = new List<ObjectId>();
        internal ObjectId drawOrder;

        public Point3d Origin { get; set; }
        public string Comments { get; set; } = "";
        public bool IsFromExternalReference { get; internal set; }
        public bool IsLayout => Name.Equals(ModelSpace, StringComparison.OrdinalIgnoreCase)
            || Name.StartsWith(PaperSpace, StringComparison.OrdinalIgnoreCase);
        public bool IsAnonymous => Name.StartsWith("*") && !IsLayout;

        public ObjectId AppendEntity(Entity entity)
        {
            if (db == null) throw new Exception(ErrorStatus.NoDatabase);
            return Adopt(entity);
        }

        internal override List<ObjectId> Children => entities;

        /// <summary>The entities not erased, in the order they were added.</summary>
        public BlockTableRecordEnumerator GetEnumerator() => new BlockTableRecordEnumerator(entities.Where(id => !id.IsErased).ToList());
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Every block reference in the drawing that shows this block; as in AutoCAD, the list can hold erased ones.</summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity) =>
            new ObjectIdCollection(db.Objects.OfType<BlockReference>()
                .Where(b => b.blockId == ObjectId).Select(b => b.ObjectId).ToArray());

        /// <summary>The block's draw order table, made the first time it is asked for.</summary>
        public ObjectId DrawOrderTableId
        {
            get
            {
                if (drawOrder.Object == null) drawOrder = db.Add(new DrawOrderTable(), ObjectId);
                return drawOrder;
            }
        }
    }

    [DxfName("LAYER")]
    public sealed class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
        public bool IsLocked { get; set; }
        public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
        public ObjectId LinetypeObjectId { get; set; }
        public string Description { get; set; } = "";

        internal override void Appended()
        {
            if (LinetypeObjectId.IsNull) LinetypeObjectId = db.ContinuousLinetype;
        }
    }

    [DxfName("STYLE")]
    public sealed class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; } = "";
    }

    [DxfName("LTYPE")]
    public sealed class LinetypeTableRecord : SymbolTableRecord { }

    [DxfName("VIEW")]
    public sealed class ViewTableRecord : SymbolTableRecord
    {
        /// <summary>The view's centre, in display coordinates: drawing X/Y less the target's.</summary>
        public Point2d CenterPoint { get; set; }
        public Point3d Target { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public double ViewTwist { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }

        internal ViewTableRecord Clone() => (ViewTableRecord)MemberwiseClone();
    }

    /// <summary>The order a block's entities are drawn in, bottom first.</summary>
    [DxfName("SORTENTSTABLE")]
    public sealed class DrawOrderTable : DBObject
    {
        internal List<ObjectId> order = new List<ObjectId>();

        /// <summary>Entities added since come on top; erased ones drop out.</summary>
        List<ObjectId> Current()
        {
            var block = (BlockTableRecord)owner.Object;
            var live = block.entities.Where(id => !id.IsErased).ToList();
            var alive = new HashSet<ObjectId>(live);
            var result = order.Where(alive.Contains).ToList();
            var placed = new HashSet<ObjectId>(result);
            result.AddRange(live.Where(id => !placed.Contains(id)));
            return result;
        }

        public ObjectIdCollection GetFullDrawOrder(byte honorSortentsMask) => new ObjectIdCollection(Current().ToArray());

        /// <summary>The given entities go under all others, in the order given.</summary>
        public void MoveToBottom(ObjectIdCollection entityIds)
        {
            db.TransactionManager.Touch(this);
            var moved = new HashSet<ObjectId>(entityIds);
            order = entityIds.Concat(Current().Where(id => !moved.Contains(id))).ToList();
        }

        /// <summary>The places these entities hold are refilled with them in the order given; the others stay put.</summary>
        public void SetRelativeDrawOrder(ObjectIdCollection entityIds)
        {
            db.TransactionManager.Touch(this);
            var current = Current();
            var moved = new HashSet<ObjectId>(entityIds);
            var present = new HashSet<ObjectId>(current);
            if (moved.Count != entityIds.Count || !moved.IsSubsetOf(present)) throw new Exception(ErrorStatus.InvalidInput);
            var slots = Enumerable.Range(0, current.Count).Where(i => moved.Contains(current[i])).ToList();
            for (int k = 0; k < slots.Count; k++) current[slots[k]] = entityIds[k];
            order = current;
        }
    }
}
