/*
 * Draws a MapAnswer into an AutoCAD database inside one transaction. Draw picks a branch by
 * ImportKind for parcels, buildings, roads, contours or plans, adds an attribution note, and for
 * plans restacks the draw order before committing. All branches share one Ctx holding the
 * transaction, model space, the MText style, the text height and the DrawResult counters. Layers,
 * linetypes, text styles and blocks are looked up by name and created only when missing. Plan
 * cells are coloured through Fill and Hatch, which retry failed solid fills in simpler forms and
 * record whatever still fails; those failures are logged only after the commit.
 */
using Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.Geometry; using Autodesk.AutoCAD.Colors;
using Ralvenor.Core; using Dp=Ralvenor.Core.Draw; using M=Ralvenor.Core.MapImport;
using System; using System.Collections.Generic; using System.Globalization; using System.Linq;
namespace Ralvenor.Plugin;
public static class MapDrawCore {
    /// <summary>
    /// Per-call state shared by every helper; Db, Tr and Ms are only usable while Draw's
    /// transaction is open, and Result accumulates counts across all branches.
    /// </summary>
    sealed class Ctx { public Database Db=null!; public Transaction Tr=null!; public BlockTableRecord Ms=null!; public ObjectId Style; public double TextHeight; public DrawResult Result=new(); }
    /// <summary>
    /// Disposing an uncommitted transaction aborts it, so an exception before Commit leaves the
    /// drawing without any part of this import.
    /// </summary>
    public static DrawResult Draw(Database db, ImportKind kind, ImportOptions o, MapAnswer a, bool dark) {
        var c=new Ctx { Db=db, TextHeight=a.TextHeight };
        using (var tr=db.TransactionManager.StartTransaction()) {
            c.Tr=tr; c.Ms=(BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            // Created with arial.ttf if missing and stored in c.Style, so every MText built by
            // Text uses it; label attributes use the separate style made in LabelBlock.
            c.Style=TextStyle(c,"RALVENOR-HEB");
            if (kind==ImportKind.Parcels) Parcels(c,o,a);
            else if (kind==ImportKind.Buildings) { var la=Layer(c,o.LayerName,8); foreach (var p in a.Buildings) Add(c,c.Ms,Poly(p.Pts,true),la); }
            else if (kind==ImportKind.Roads) { var la=Layer(c,o.LayerName,9); foreach (var p in a.Roads) Add(c,c.Ms,Poly(p.Pts,false),la); }
            else if (kind==ImportKind.Contours) {
                var la=Layer(c,o.LayerName,32);
                // Only index contours are labelled, at the middle vertex of the point list
                // (Count/2, e.g. vertex 5 of 11); "0.#" prints 120.0 as "120" and 12.5 as "12.5".
                foreach (var m in a.Contours) { Add(c,c.Ms,Poly(m.Pts,m.Closed),la); if (o.ElevLabels && m.Index) Add(c,c.Ms,Text(c,m.Elev.ToString("0.#",CultureInfo.InvariantCulture),m.Pts[m.Pts.Count/2]),la); }
            } else if (kind.IsPlans) Plans(c,o,a);
            // ToList makes a new list, so adding the warning below leaves a.Attribution unchanged.
            var attr=a.Attribution.ToList();
            if (kind==ImportKind.Contours && a.ContourInterval==1.0) attr.Add(ImportOptions.OneMetreWarning);
            if (attr.Count>0 && a.Bbox!=null) {
                var la=Layer(c,"IMPORT-ATTRIBUTION",8);
                // Placed two text heights below Bbox[1] at Bbox[0]; e.g. Bbox [1000,2000,1500,…]
                // with TextHeight 2.5 gives a top-left corner at (1000,1995) and a wrap width of
                // 400.
                var t=Text(c,Dp.MText(attr.ToArray()),new[]{a.Bbox[0],a.Bbox[1]-c.TextHeight*2});
                t.Attachment=AttachmentPoint.TopLeft; t.Width=(a.Bbox[2]-a.Bbox[0])*0.8;
                Add(c,c.Ms,t,la);
            }
            // Runs after all drawing, so it also picks up plan entities left in model space by
            // earlier imports.
            if (kind.IsPlans) SortPlans(c);
            tr.Commit();
        }
        // Runs after the transaction is disposed, so log output cannot abort the committed import.
        foreach (var f in c.Result.Failures) Log.Write("import: hatch failed: "+f);
        return c.Result;
    }
    // --- parcels & blocks ---
    static void Parcels(Ctx c, ImportOptions o, MapAnswer a) {
        var parcelLayer=Layer(c,o.LayerName,94,lw:LineWeight.LineWeight018);
        // Without NewLayer, block outlines and their labels share the parcel layer.
        var gushLayer=o.NewLayer?Layer(c,"IMPORT-GUSH",96,lw:LineWeight.LineWeight050):parcelLayer;
        foreach (var p in a.Gush) {
            Add(c,c.Ms,Poly(p.Pts,true),gushLayer);
            // A label needs either Gush or Label; when only Label exists its prefix text is
            // stripped, so the attribute holds just the number.
            if (o.ParcelNumbers && p.LabelPt!=null) if ((p.Gush??p.Label)!=null) Label(c,c.Ms,"RALVENOR-GUSH",p.LabelPt,gushLayer,new(){{"GUSH",p.Gush??(p.Label??"").Replace("גוש ","")}},null);
        }
        foreach (var p in a.Parcels) {
            Add(c,c.Ms,Poly(p.Pts,true),parcelLayer);
            // When Helka or Gush is missing they come from Label split on '/': "123/45" gives
            // PARCEL_NUM "45" and GUSH "123"; a label without '/' fills both with the whole
            // string.
            if (o.ParcelNumbers && p.LabelPt!=null && p.Label!=null)
                Label(c,c.Ms,"RALVENOR-PARCEL",p.LabelPt,parcelLayer,new(){{"PARCEL_NUM",p.Helka??p.Label.Split('/').Last()},{"GUSH",p.Gush??p.Label.Split('/').First()},{"LEGAL_AREA",p.LegalArea==null?"":p.LegalArea.Value.ToString("0.##",CultureInfo.InvariantCulture)}},null);
        }
    }
    // --- plans ---
    static void Plans(Ctx c, ImportOptions o, MapAnswer a) {
        bool split=o.SplitLayers;
        foreach (var p in a.Plans) {
            var ids=new Dictionary<string,ObjectId>();
            // Creates each part's layer on first use and caches it per plan, so parts switched off
            // in the options get no layer.
            ObjectId L(string part) {
                if (ids.TryGetValue(part,out var v)) return v;
                // With split layers GVUL, PLAN and KAV-BINYAN get ACI 5, 8 and 1 and anything else
                // 7; unsplit, every part layer is ACI 7 and the drawing loops below set those
                // colours on the entities instead.
                short aci=split?part=="GVUL"?(short)5:part=="PLAN"?(short)8:part=="KAV-BINYAN"?(short)1:(short)7:(short)7;
                v=Layer(c,Dp.PlanLayer(p.Layer,part,split),aci,Dp.PlanDescription(p,part,split),lw:split&&part=="GVUL"?LineWeight.LineWeight050:null,linetype:split&&part=="KAV-BINYAN"?Dashed(c):ObjectId.Null);
                ids[part]=v; return v;
            }
            // Layer that carries the plan's block reference when PlanBlock is on.
            var main=Layer(c,p.Layer,7,Dp.PlanDescription(p,"MAVAT",false));
            var owner=o.PlanBlock?PlanBlock(c,p):c.Ms;
            if (o.Mavat) foreach (var cell in p.Cells.Where(x=>x.Fill!=null))
                if (Fill(c,owner,p,cell,"SOLID",0,cell.Fill!,L("MAVAT"))) {
                    if (cell.Over.Count>=1) Fill(c,owner,p,cell,"ANSI31",0,cell.Over[0],L("MAVAT"));
                    if (cell.Over.Count>=2) Fill(c,owner,p,cell,"ANSI31",Math.PI/2,cell.Over[1],L("MAVAT"));
                }
            if (o.Plan) foreach (var cell in p.Cells) foreach (var ring in cell.Rings) { var pl=Poly(ring,true); if (!split) pl.ColorIndex=8; Add(c,owner,pl,L("PLAN")); }
            if (o.KavBinyan) foreach (var line in p.KavBinyan) {
                var pl=Poly(line.Pts,false);
                if (!split) { pl.ColorIndex=1; var lt=Dashed(c); if (!lt.IsNull) pl.LinetypeId=lt; }
                Add(c,owner,pl,L("KAV-BINYAN"));
            }
            if (o.Gvul) foreach (var ring in p.Gvul) { var pl=Poly(ring,true); if (!split) { pl.ColorIndex=5; pl.LineWeight=LineWeight.LineWeight050; } Add(c,owner,pl,L("GVUL")); }
            if (o.Texts) {
                // Cell labels go on the first enabled part layer in the order PLAN, MAVAT, GVUL,
                // falling back to KAV-BINYAN, which is created even when no lines are drawn.
                var la=o.Plan?"PLAN":o.Mavat?"MAVAT":o.Gvul?"GVUL":"KAV-BINYAN";
                // Cells whose code NoLabel accepts, or that have no LabelPt, get no label; with
                // Yeud off the YEUD attribute is still filled but made invisible.
                foreach (var x in p.Cells.Where(x=>!Dp.NoLabel(x.Code)&&x.LabelPt!=null))
                    Label(c,owner,"RALVENOR-CELLNO",x.LabelPt!,L(la),new(){{"CELLNO",x.Num},{"YEUD",x.Name},{"CODE",x.Code.ToString(CultureInfo.InvariantCulture)},{"AREA",x.Area.ToString("0",CultureInfo.InvariantCulture)},{"PLAN",p.Number}},o.Yeud?null:"YEUD");
                if (p.LabelPt!=null) Add(c,owner,Text(c,Dp.PlanLabel(p),p.LabelPt),L(o.Gvul?"GVUL":la));
            }
            if (o.PlanBlock) InsertPlan(c,owner,main);
            c.Result.Plans.Add(p.Number);
        }
    }
    static BlockTableRecord PlanBlock(Ctx c, MapPlan p) {
        var name=Dp.PlanBlock(p.Layer); var t=(BlockTable)c.Tr.GetObject(c.Db.BlockTableId,OpenMode.ForRead);
        // Reimporting a plan empties the existing definition and refills it, so references already
        // placed pick up the new contents.
        if (t.Has(name)) { var es=(BlockTableRecord)c.Tr.GetObject(t[name],OpenMode.ForWrite); foreach (var id in es) c.Tr.GetObject(id,OpenMode.ForWrite).Erase(); return es; }
        t.UpgradeOpen(); var r=new BlockTableRecord { Name=name, Origin=Point3d.Origin, Comments="SyriNia: "+p.Number+" "+p.Name };
        t.Add(r); c.Tr.AddNewlyCreatedDBObject(r,true); return r;
    }
    static void InsertPlan(Ctx c, BlockTableRecord def, ObjectId layer) {
        c.Result.Blocks++;
        // The list can hold references the person erased: only live ones are reused.
        var refs=def.GetBlockReferenceIds(true,false).Cast<ObjectId>().Where(id=>!id.IsErased).ToList();
        // Live references only need a redraw of the changed definition; a new reference at the
        // origin is inserted only when none exist. Blocks is counted in both cases.
        if (refs.Count>0) { foreach (ObjectId id in refs) ((BlockReference)c.Tr.GetObject(id,OpenMode.ForWrite)).RecordGraphicsModified(true); return; }
        Add(c,c.Ms,new BlockReference(Point3d.Origin,def.ObjectId),layer);
    }
    // cleaned rings of a cell -> hatch; rings with fewer than 3 points are dropped
    static bool Fill(Ctx c, BlockTableRecord owner, MapPlan p, MapCell cell, string pattern, double angle, string hex, ObjectId layer) {
        // CleanRing returns null for rings it rejects, which are dropped here.
        var rings=cell.Rings.Select(r=>Dp.CleanRing(r,1e-6)).Where(r=>r!=null).ToList()!;
        if (rings.Count==0) { Log.Write("import: cell "+p.Number+"/"+cell.Num+" has no ring of 3 points, not coloured"); return false; }
        var rgb=M.Rgb(hex); var col=Color.FromRgb(rgb[0],rgb[1],rgb[2]);
        try { Hatch(c,owner,rings,pattern,angle,col,layer,false); return true; }
        catch (Exception e) {
            // lines the kernel cannot pattern: do without them
            if (pattern!="SOLID") { c.Result.StripesSkipped++; Log.Write("import: stripes skipped, plan "+p.Number+" cell "+cell.Num+": "+e.Message); return false; }
            // Solid fills fall through three stages: point-list loops failed above, then polyline
            // boundaries, then each ring hatched on its own.
            var lastError=e.Message;
            // Retry with real polyline boundaries. `lastError` always ends up holding the most recent
            // error message.
            try { Hatch(c,owner,rings,pattern,angle,col,layer,true); return true; } catch (Exception e2) { lastError=e2.Message; } // poly boundary for the loops too
            var extra=new List<Hatch>(); bool separately=false;
            // with holes: separate loops could swap holes; parts without holes can repair apart
            if (rings.Count>1 && Enumerable.Range(0,rings.Count).Any(i=>IsHole(rings,i))) lastError+=" (the cell has holes)";
            else if (rings.Count>1) { separately=true;
                // Each ring is tried as point list, then polyline; a ring failing both stops the
                // loop and makes the whole cell a failure.
                foreach (var r in rings) {
                    try { extra.Add(Hatch(c,owner,new List<List<double[]>>{r},pattern,angle,col,layer,false)); continue; } catch (Exception e3) { lastError=e3.Message; }
                    try { extra.Add(Hatch(c,owner,new List<List<double[]>>{r},pattern,angle,col,layer,true)); } catch (Exception e4) { lastError=e4.Message; separately=false; break; }
                }
            }
            // Only reached with true after every ring hatched separately; a single-ring cell
            // always falls through to the failure record.
            if (separately) return true;
            // Partial per-ring hatches are removed and the Count that Hatch added for each is
            // taken back, so a failed cell leaves no fill.
            foreach (var h in extra) { h.Erase(); c.Result.Count--; }
            c.Result.Failed++; c.Result.Failures.Add(new HatchFailure { Plan=p.Number, Cell=cell.Num, Pattern=pattern, Error=lastError, Vertices=rings.Select(r=>r.Count).ToArray() });
            return false; }
    }
    static bool IsHole(List<List<double[]>> rings, int i) {
        // Only the first vertex of ring i is tested against every other ring.
        var r=rings[i][0]; // inside or outside another ring: even-odd
        for (int j=0;j<rings.Count;j++) { if (j==i) continue; var o=rings[j]; bool inside=false;
            // Casts a ray to the right and toggles on each crossed edge; the y test guarantees the
            // divisor is nonzero. For the square (0,0)-(10,10) and point (5,5), only the edge at
            // x=10 lies to the right, so it toggles once and counts as inside.
            for (int k=0,l=o.Count-1;k<o.Count;l=k++) if (o[k][1]>r[1]!=o[l][1]>r[1] && r[0]<(o[l][0]-o[k][0])*(r[1]-o[k][1])/(o[l][1]-o[k][1])+o[k][0]) inside=!inside; if (inside) return true; }
        return false;
    }
    static Hatch Hatch(Ctx c, BlockTableRecord owner, List<List<double[]>> rings, string pattern, double angle, Color color, ObjectId layer, bool viaPolylines) {
        // The hatch is database-resident before any loop is appended; on failure it is erased in
        // the catch below, so Count is raised only on success.
        var h=new Hatch(); h.SetDatabaseDefaults(c.Db); h.LayerId=layer; owner.AppendEntity(h); c.Tr.AddNewlyCreatedDBObject(h,true);
        var helpers=new List<Entity>();
        try {
            h.SetHatchPattern(HatchPatternType.PreDefined,pattern);
            // Scale 0.5 becomes 12.7 in English-measurement drawings; setting the pattern again
            // after changing angle and scale makes them take effect.
            if (pattern!="SOLID") { h.PatternAngle=angle; h.PatternScale=0.5*(c.Db.Measurement==MeasurementValue.English?25.4:1); h.SetHatchPattern(h.PatternType,h.PatternName); }
            h.Origin=new Point2d(rings[0][0][0],rings[0][0][1]);
            h.Associative=false; h.HatchStyle=HatchStyle.Normal;
            // viaPolylines: the loop boundary is a real 2D polyline (erased afterwards) instead of an internal point list
            for (int i=0;i<rings.Count;i++) {
                // The first ring is the outer loop and every later ring is a plain loop that
                // Normal style treats as an island.
                var r=rings[i]; var type=i==0?HatchLoopTypes.External:HatchLoopTypes.Default;
                if (viaPolylines) {
                    // Helper polylines are erased in finally whether or not the hatch succeeds;
                    // the hatch is non-associative, so it keeps its geometry without them.
                    var border=Poly(r,true); border.LayerId=layer; owner.AppendEntity(border); c.Tr.AddNewlyCreatedDBObject(border,true); helpers.Add(border);
                    h.AppendLoop(type,new ObjectIdCollection(new[]{border.ObjectId}));
                    continue; }
                var pts=new Point2dCollection(); var bulges=new DoubleCollection();
                // The first point is repeated to close the loop, and every bulge is 0, so all
                // edges are straight.
                foreach (var v in r.Concat(new[]{r[0]})) { pts.Add(new Point2d(v[0],v[1])); bulges.Add(0); }
                h.AppendLoop(type|HatchLoopTypes.Polyline,pts,bulges);
            }
            h.EvaluateHatch(true); h.Color=color; h.Transparency=new Transparency(255); c.Result.Count++; return h;
        } catch { h.Erase(); throw; } finally { foreach (var x in helpers) x.Erase(); }
    }
    // --- labels (block + attributes) ---
    static void Label(Ctx c, BlockTableRecord owner, string block, double[] at, ObjectId layer, Dictionary<string,string> values, string? hidden) {
        var id=LabelBlock(c,block);
        // Scaling by TextHeight/3 makes the 3.0-high main attribute of the CELLNO block draw at
        // TextHeight, e.g. 2.5 gives a factor of about 0.833.
        var br=new BlockReference(new Point3d(at[0],at[1],0),id) { ScaleFactors=new Scale3d(c.TextHeight/3) };
        Add(c,owner,br,layer);
        foreach (ObjectId aid in (BlockTableRecord)c.Tr.GetObject(id,OpenMode.ForRead)) {
            // Constant attribute definitions need no reference, so they are skipped.
            if (c.Tr.GetObject(aid,OpenMode.ForRead) is not AttributeDefinition ad || ad.Constant) continue;
            var ar=new AttributeReference(); ar.SetAttributeFromBlock(ad,br.BlockTransform);
            // A tag missing from values, or mapped to null, gets an empty string.
            ar.TextString=values.TryGetValue(ad.Tag,out var v)?v??"":"";
            if (ad.Tag==hidden) ar.Invisible=true;
            // Alignment errors are swallowed so one attribute cannot stop the label.
            try { ar.AdjustAlignment(c.Db); } catch { }
            br.AttributeCollection.AppendAttribute(ar); c.Tr.AddNewlyCreatedDBObject(ar,true);
        }
    }
    static ObjectId LabelBlock(Ctx c, string name) {
        var t=(BlockTable)c.Tr.GetObject(c.Db.BlockTableId,OpenMode.ForRead);
        // An existing definition is returned as is, so a changed layout below never reaches
        // drawings that already hold the block.
        if (t.Has(name)) return t[name];
        var style=TextStyle(c,"RALVENOR-MAVAT"); t.UpgradeOpen();
        var btr=new BlockTableRecord { Name=name, Origin=Point3d.Origin };
        // Block contents sit on layer 0, so they display on the layer of each reference.
        void Put(Entity e) { e.LayerId=c.Db.LayerZero; btr.AppendEntity(e); c.Tr.AddNewlyCreatedDBObject(e,true); }
        void Att(string tag,string prompt,double h,double y,bool invisible) { var ad=new AttributeDefinition { Tag=tag, Prompt=prompt }; ad.TextString=""; ad.Height=h; ad.TextStyleId=style; ad.Invisible=invisible; ad.Justify=AttachmentPoint.MiddleCenter; ad.Position=new Point3d(0,y,0); ad.AlignmentPoint=new Point3d(0,y,0); Put(ad); }
        var id=t.Add(btr); c.Tr.AddNewlyCreatedDBObject(btr,true);
        if (name=="RALVENOR-CELLNO") {
            // A 12 by 5 frame centred on the insertion point with a 0.8-wide cross marking the
            // point itself.
            var env=new Polyline(); env.AddVertexAt(0,new Point2d(-6,-2.5),0,0,0); env.AddVertexAt(1,new Point2d(6,-2.5),0,0,0); env.AddVertexAt(2,new Point2d(6,2.5),0,0,0); env.AddVertexAt(3,new Point2d(-6,2.5),0,0,0); env.Closed=true;
            Put(env); Put(new Line(new Point3d(-0.4,0,0),new Point3d(0.4,0,0))); Put(new Line(new Point3d(0,-0.4,0),new Point3d(0,0.4,0)));
            // Only cell number and land use are visible; code, area and plan number are stored as
            // hidden attributes.
            Att("CELLNO","מספר תא",3.0,0.6,false); Att("YEUD","ייעוד",2.0,-2.2,false); Att("CODE","קוד ייעוד",2.5,-4.5,true); Att("AREA","שטח (מ\"ר)",2.5,-7.0,true); Att("PLAN","תוכנית",2.5,-9.5,true);
        } else if (name=="RALVENOR-PARCEL") { Att("PARCEL_NUM","חלקה",3.4,0,false); Att("GUSH","גוש",2.5,-3.0,true); Att("LEGAL_AREA","שטח רשום (מ\"ר)",2.5,-5.5,true); }
        else Att("GUSH","גוש",5.3,0,false);
        return id;
    }
    // plan order: the plan entities of model space, in the file's own draw order, are restacked bottom-up
    static void SortPlans(Ctx c) {
        // Layers count as plan layers when PlanKey recognises their description, which Layer sets
        // when creating plan layers.
        var plan=new Dictionary<ObjectId,string>();
        foreach (ObjectId id in (LayerTable)c.Tr.GetObject(c.Db.LayerTableId,OpenMode.ForRead)) {
            var d=c.Tr.GetObject(id,OpenMode.ForRead) is LayerTableRecord l?l.Description:null;
            if (Dp.PlanKey(d)!=null) plan[id]=d!;
        }
        var rank=new Dictionary<ObjectId,int>();
        try { var dot=(DrawOrderTable)c.Tr.GetObject(c.Ms.DrawOrderTableId,OpenMode.ForRead);
            // Rank is the first position in the current model-space draw order; if reading it
            // fails every entity is treated as unranked.
            foreach (ObjectId id in dot.GetFullDrawOrder(0)) if (!rank.ContainsKey(id)) rank[id]=rank.Count;
        } catch (Exception e) { Log.Write("import: draw order read "+e.Message); }
        var keys=new List<(ObjectId Id,string Plan,bool Block)>();
        // Unranked entities sort after all ranked ones in enumeration order: int.MaxValue,
        // int.MaxValue+1, …, which is why the key is long rather than int.
        long bigger=int.MaxValue; int f=0; var sort=new Dictionary<ObjectId,long>();
        foreach (ObjectId id in c.Ms) {
            if (id.IsErased) continue;
            if (c.Tr.GetObject(id,OpenMode.ForRead) is not Entity e) continue;
            plan.TryGetValue(e.LayerId,out var p);
            // Plan block references are included even on a non-plan layer, in which case their
            // Plan value is null.
            bool block=e is BlockReference b && b.Name.StartsWith("RALVENOR-PLAN-",StringComparison.Ordinal);
            if (p==null && !block) continue;
            keys.Add((id,p!,block)); sort[id]=rank.TryGetValue(id,out var r)?r:bigger+f++;
        }
        // Restack decides the final order from the current order; entities inside plan blocks are
        // not in model space, so only their references move.
        BottomUp(c,Dp.Restack(keys.OrderBy(x=>sort[x.Id])));
    }
    static void BottomUp(Ctx c, List<ObjectId> ids) {
        if (ids.Count==0) return;
        var dot=(DrawOrderTable)c.Tr.GetObject(c.Ms.DrawOrderTableId,OpenMode.ForWrite);
        var col=new ObjectIdCollection(ids.ToArray());
        // Everything goes to the bottom first, then the relative order among them is set; if that
        // second step fails they stay at the bottom in the order MoveToBottom gave.
        dot.MoveToBottom(col);
        try { dot.SetRelativeDrawOrder(col); } catch (Exception e) { Log.Write("import: draw order "+e.Message); }
    }
    // --- small helpers ---
    static ObjectId Layer(Ctx c, string name, short aci, string? description=null, LineWeight? lw=null, ObjectId linetype=default) {
        // Names that SafeLayer reduces to nothing fall back to "IMPORT".
        name=M.SafeLayer(name); if (name.Length==0) name="IMPORT";
        var t=(LayerTable)c.Tr.GetObject(c.Db.LayerTableId,OpenMode.ForRead);
        // An existing layer keeps its colour, lineweight and linetype; only a plan description
        // that differs is rewritten.
        if (t.Has(name)) { var id=t[name]; if (description!=null && Dp.PlanKey(description)!=null) { var l=(LayerTableRecord)c.Tr.GetObject(id,OpenMode.ForRead); if (l.Description!=description) { l.UpgradeOpen(); l.Description=description; } } return id; }
        t.UpgradeOpen();
        var r=new LayerTableRecord { Name=name, Color=Color.FromColorIndex(ColorMethod.ByAci,aci) };
        if (lw!=null) r.LineWeight=lw.Value;
        if (!linetype.IsNull) r.LinetypeObjectId=linetype;
        var lid=t.Add(r); c.Tr.AddNewlyCreatedDBObject(r,true);
        if (description!=null) r.Description=description;
        return lid;
    }
    static ObjectId Dashed(Ctx c) {
        var lt=(LinetypeTable)c.Tr.GetObject(c.Db.LinetypeTableId,OpenMode.ForRead);
        // A load failure is only logged; the table is read again and callers get ObjectId.Null
        // when DASHED is still absent.
        if (!lt.Has("DASHED")) { try { c.Db.LoadLineTypeFile("DASHED","acadiso.lin"); } catch (Exception e) { Log.Write("import: DASHED "+e.Message); } }
        lt=(LinetypeTable)c.Tr.GetObject(c.Db.LinetypeTableId,OpenMode.ForRead);
        return lt.Has("DASHED")?lt["DASHED"]:ObjectId.Null;
    }
    static ObjectId TextStyle(Ctx c, string name) {
        var t=(TextStyleTable)c.Tr.GetObject(c.Db.TextStyleTableId,OpenMode.ForRead);
        if (t.Has(name)) return t[name];
        t.UpgradeOpen(); var r=new TextStyleTableRecord { Name=name, FileName="arial.ttf" };
        var id=t.Add(r); c.Tr.AddNewlyCreatedDBObject(r,true); return id;
    }
    static Polyline Poly(List<double[]> pts, bool closed) {
        var p=new Polyline();
        // Only x and y are read; every vertex has zero bulge and width.
        for (int i=0;i<pts.Count;i++) p.AddVertexAt(i,new Point2d(pts[i][0],pts[i][1]),0,0,0);
        p.Closed=closed; return p;
    }
    static MText Text(Ctx c, string contents, double[] at) => new MText { Contents=contents, Location=new Point3d(at[0],at[1],0), TextHeight=c.TextHeight, TextStyleId=c.Style, Attachment=AttachmentPoint.MiddleCenter };
    /// <summary>
    /// Count is raised for every entity added here and for each successful hatch, but not for
    /// attribute references.
    /// </summary>
    static void Add(Ctx c, BlockTableRecord owner, Entity e, ObjectId layer) { e.LayerId=layer; owner.AppendEntity(e); c.Tr.AddNewlyCreatedDBObject(e,true); c.Result.Count++; }
}
