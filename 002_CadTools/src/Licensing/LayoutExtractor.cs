/*
 * Reads a drawing's layouts into LayoutInfo objects, then picks a text and a sheet size from what
 * was read. ExtractLayouts walks the layout dictionary in one read-only transaction. For each
 * layout it copies the plot settings, gathers texts and block references through CollectEntities,
 * picks a frame block with FindFrame, and measures bounds with MeasureRecord, falling back to
 * MeasureContents. PickBestText and GetSheetSize run later on a finished LayoutInfo and read the
 * Frame, Texts, Blocks and bounds that extraction set. A failure reading a single object or
 * setting is caught, so the other entities and layouts are still processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Licensing;

public static class LayoutExtractor
{
    /// <summary>
    /// Compiled once and shared. FindFrame uses it to prefer blocks whose names match the resource
    /// pattern.
    /// </summary>
    private static readonly Regex FrameNameRe = new Regex(Resources.Strings.vF(), RegexOptions.Compiled);

    public static bool IsNotModelLayout(string name)
    {
        return !name.Equals(Resources.Strings.VZ(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Opens the file as a side database with no document, for shared read access. CloseInput(true)
    /// loads all objects and releases the file before extraction, so no file handle is held while
    /// objects are opened.
    /// </summary>
    public static List<LayoutInfo> ReadLayouts(string path)
    {
        using Autodesk.AutoCAD.DatabaseServices.Database db = new Autodesk.AutoCAD.DatabaseServices.Database(false, true);
        db.ReadDwgFile(path, Autodesk.AutoCAD.DatabaseServices.FileOpenMode.OpenForReadAndAllShare, true, null);
        db.CloseInput(true);
        return ExtractLayouts(db);
    }

    /// <summary>
    /// Builds one LayoutInfo per layout dictionary entry, in dictionary order, with the model
    /// layout included. Every object is opened read-only in a single transaction, which is
    /// committed at the end. The returned items hold only copied strings, numbers and lists, so
    /// they stay usable after the database is disposed.
    /// </summary>
    public static List<LayoutInfo> ExtractLayouts(Autodesk.AutoCAD.DatabaseServices.Database database)
    {
        List<LayoutInfo> list = new List<LayoutInfo>();
        using Autodesk.AutoCAD.DatabaseServices.Transaction transaction = database.TransactionManager.StartTransaction();
        Autodesk.AutoCAD.DatabaseServices.DBDictionary layoutDict = (Autodesk.AutoCAD.DatabaseServices.DBDictionary)transaction.GetObject(database.LayoutDictionaryId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
        foreach (Autodesk.AutoCAD.DatabaseServices.DBDictionaryEntry item in layoutDict)
        {
            Autodesk.AutoCAD.DatabaseServices.Layout layout = (Autodesk.AutoCAD.DatabaseServices.Layout)transaction.GetObject(item.Value, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            LayoutInfo info = new LayoutInfo
            {
                Name = layout.LayoutName,
                IsModel = layout.ModelType
            };
            // Plot settings are read in a single try block. If one property throws, the fields
            // after it keep their initial values and the fields already assigned stay set.
            try
            {
                info.OwnDevice = layout.PlotConfigurationName ?? Resources.Strings.w();
                info.OwnMedia = layout.CanonicalMediaName ?? Resources.Strings.w();
                info.OwnStyle = layout.CurrentStyleSheet ?? Resources.Strings.w();
                info.OwnPaperW = layout.PlotPaperSize.X;
                info.OwnPaperH = layout.PlotPaperSize.Y;
                info.OwnPaperInches = layout.PlotPaperUnits == Autodesk.AutoCAD.DatabaseServices.PlotPaperUnit.Inches;
            }
            catch
            {
            }
            // Declared outside the try so MeasureRecord can still run when collection fails part
            // way. It stays null only if the record itself could not be opened.
            Autodesk.AutoCAD.DatabaseServices.BlockTableRecord blockTableRecord = null;
            try
            {
                blockTableRecord = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)transaction.GetObject(layout.BlockTableRecordId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                // Starts at depth 0 with the identity transform, because the layout's own entities
                // are already in layout coordinates.
                CollectEntities(blockTableRecord, transaction, Autodesk.AutoCAD.Geometry.Matrix3d.Identity, info, 0);
            }
            catch
            {
            }
            // Must run after collection, because the frame is chosen from info.Blocks.
            info.Frame = FindFrame(info);
            // Bounds come first from the extents of the layout record's own entities. If either
            // side is 1 or less, for example 0 by 0 when nothing had extents, MeasureContents over
            // the collected blocks and texts is used instead.
            var (bw, bh) = ((blockTableRecord != null) ? MeasureRecord(blockTableRecord, transaction) : (W: 0.0, H: 0.0));
            if (bw <= 1.0 || bh <= 1.0)
            {
                (bw, bh) = MeasureContents(info);
            }
            info.BoundsW = bw;
            info.BoundsH = bh;
            list.Add(info);
        }
        // Commit ends the transaction normally; nothing was opened for write.
        transaction.Commit();
        return list;
    }

    /// <summary>
    /// Walks a block table record and appends its texts, attribute values and block references to
    /// info, with positions mapped through xform into layout coordinates. Definitions are entered
    /// for references found at depth 0 and 1, so entities up to three levels deep are gathered.
    /// </summary>
    private static void CollectEntities(Autodesk.AutoCAD.DatabaseServices.BlockTableRecord record, Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.Geometry.Matrix3d xform, LayoutInfo info, int depth)
    {
        foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in record)
        {
            // Erased ids are skipped, and so are ids that fail to open or are not entities.
            if (id.IsErased)
            {
                continue;
            }
            Autodesk.AutoCAD.DatabaseServices.Entity entity;
            try
            {
                entity = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity;
            }
            catch
            {
                continue;
            }
            if (entity == null)
            {
                continue;
            }
            // AttributeReference derives from DBText, so an attribute met directly in the record
            // is stored here with the attribute flag set.
            if (entity is Autodesk.AutoCAD.DatabaseServices.DBText dbText)
            {
                AddText(info, dbText.TextString, dbText.Layer, dbText.Position.TransformBy(xform), dbText is Autodesk.AutoCAD.DatabaseServices.AttributeReference);
            }
            else if (entity is Autodesk.AutoCAD.DatabaseServices.MText mText)
            {
                // MText.Text gives the contents without formatting codes. Location is the
                // insertion point.
                AddText(info, mText.Text, mText.Layer, mText.Location.TransformBy(xform), isAttribute: false);
            }
            else
            {
                // Any entity other than text, multiline text or a block reference is ignored.
                if (!(entity is Autodesk.AutoCAD.DatabaseServices.BlockReference reference))
                {
                    continue;
                }
                BlockItem block = new BlockItem
                {
                    Name = GetBlockName(reference),
                    Layer = reference.Layer
                };
                // The insertion point also serves as the lower-left corner until extents are read.
                // A block whose extents fail still has a position, with HasSize false.
                Autodesk.AutoCAD.Geometry.Point3d insertion = reference.Position.TransformBy(xform);
                block.InsX = insertion.X;
                block.InsY = insertion.Y;
                block.MinX = insertion.X;
                block.MinY = insertion.Y;
                try
                {
                    // Extents are in the owner's space, so they go through xform like the other
                    // points. Min and max are re-sorted because the transform may flip an axis.
                    Autodesk.AutoCAD.DatabaseServices.Extents3d geometricExtents = reference.GeometricExtents;
                    Autodesk.AutoCAD.Geometry.Point3d min = geometricExtents.MinPoint.TransformBy(xform);
                    Autodesk.AutoCAD.Geometry.Point3d max = geometricExtents.MaxPoint.TransformBy(xform);
                    block.MinX = Math.Min(min.X, max.X);
                    block.MinY = Math.Min(min.Y, max.Y);
                    block.Width = Math.Abs(max.X - min.X);
                    block.Height = Math.Abs(max.Y - min.Y);
                    // A side under 1E-06 counts as no size, which keeps the block out of frame
                    // choice and content bounds. Example: a 420 by 297 box gives Width 420, Height
                    // 297 and HasSize true.
                    block.HasSize = block.Width > 1E-06 && block.Height > 1E-06;
                }
                catch
                {
                }
                info.Blocks.Add(block);
                // The reference's attribute values are added as texts at their own positions,
                // mapped by the same xform.
                try
                {
                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId attributeId in reference.AttributeCollection)
                    {
                        if (tr.GetObject(attributeId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.AttributeReference attributeReference)
                        {
                            AddText(info, attributeReference.TextString, attributeReference.Layer, attributeReference.Position.TransformBy(xform), isAttribute: true);
                        }
                    }
                }
                catch
                {
                }
                // A reference at depth 2 is still recorded with its attributes, but its definition
                // is not walked.
                if (depth >= 2)
                {
                    continue;
                }
                try
                {
                    if (tr.GetObject(reference.BlockTableRecord, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.BlockTableRecord nestedRecord)
                    {
                        // Composing xform with BlockTransform maps a point in the definition first
                        // into the owner's space and then into the layout.
                        CollectEntities(nestedRecord, tr, xform * reference.BlockTransform, info, depth + 1);
                    }
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Reading Name can throw for some references. The resource string is then returned instead, so
    /// the block is still recorded.
    /// </summary>
    private static string GetBlockName(Autodesk.AutoCAD.DatabaseServices.BlockReference br)
    {
        try
        {
            return br.Name;
        }
        catch
        {
            return Resources.Strings.w();
        }
    }

    /// <summary>
    /// Null content is replaced and the result is trimmed. Text that is empty after trimming is
    /// dropped, so every stored TextItem has non-empty content. A null layer is replaced the same
    /// way.
    /// </summary>
    private static void AddText(LayoutInfo info, string content, string layer, Autodesk.AutoCAD.Geometry.Point3d p, bool isAttribute)
    {
        string text = (content ?? Resources.Strings.w()).Trim();
        if (text.Length != 0)
        {
            info.Texts.Add(new TextItem
            {
                Content = text,
                Layer = (layer ?? Resources.Strings.w()),
                X = p.X,
                Y = p.Y,
                IsAttribute = isAttribute
            });
        }
    }

    /// <summary>
    /// Among sized blocks, returns the largest by area whose name matches FrameNameRe, or else the
    /// largest sized block. With no sized blocks it returns the first collected block, or null when
    /// there is none. Ties keep list order because OrderByDescending is stable.
    /// </summary>
    private static BlockItem FindFrame(LayoutInfo info)
    {
        List<BlockItem> sized = info.Blocks.Where(b => b.HasSize).ToList();
        if (sized.Count == 0)
        {
            return info.Blocks.FirstOrDefault();
        }
        List<BlockItem> named = sized.Where(b => FrameNameRe.IsMatch(b.Name)).ToList();
        if (named.Count > 0)
        {
            return named.OrderByDescending(b => b.Area).First();
        }
        return sized.OrderByDescending(b => b.Area).First();
    }

    /// <summary>
    /// Unions the extents of the non-erased entities directly in the record, in the record's
    /// coordinates and without entering blocks. Entities whose extents throw are skipped. If none
    /// contributed, minX stays at double.MaxValue, above maxX, and the result is 0 by 0.
    /// </summary>
    private static (double W, double H) MeasureRecord(Autodesk.AutoCAD.DatabaseServices.BlockTableRecord record, Autodesk.AutoCAD.DatabaseServices.Transaction tr)
    {
        double minX = double.MaxValue;
        double minY = double.MaxValue;
        double maxX = double.MinValue;
        double maxY = double.MinValue;
        foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in record)
        {
            if (id.IsErased)
            {
                continue;
            }
            try
            {
                if (!(tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.Entity entity))
                {
                    continue;
                }
                Autodesk.AutoCAD.DatabaseServices.Extents3d geometricExtents = entity.GeometricExtents;
                minX = Math.Min(minX, geometricExtents.MinPoint.X);
                minY = Math.Min(minY, geometricExtents.MinPoint.Y);
                maxX = Math.Max(maxX, geometricExtents.MaxPoint.X);
                maxY = Math.Max(maxY, geometricExtents.MaxPoint.Y);
            }
            catch
            {
            }
        }
        if (minX > maxX)
        {
            return (W: 0.0, H: 0.0);
        }
        return (maxX - minX, maxY - minY);
    }

    /// <summary>
    /// Fallback bounds over collected items: the full boxes of sized blocks plus the single points
    /// of texts. Example: a 100 by 50 block at (0,0) and a text at (120,10) give 120 by 50. With
    /// nothing collected the result is 0 by 0.
    /// </summary>
    private static (double W, double H) MeasureContents(LayoutInfo info)
    {
        double minX = double.MaxValue;
        double minY = double.MaxValue;
        double maxX = double.MinValue;
        double maxY = double.MinValue;
        foreach (BlockItem block in info.Blocks.Where(b => b.HasSize))
        {
            minX = Math.Min(minX, block.MinX);
            minY = Math.Min(minY, block.MinY);
            maxX = Math.Max(maxX, block.MinX + block.Width);
            maxY = Math.Max(maxY, block.MinY + block.Height);
        }
        foreach (TextItem text in info.Texts)
        {
            minX = Math.Min(minX, text.X);
            minY = Math.Min(minY, text.Y);
            maxX = Math.Max(maxX, text.X);
            maxY = Math.Max(maxY, text.Y);
        }
        if (minX > maxX)
        {
            return (W: 0.0, H: 0.0);
        }
        return (maxX - minX, maxY - minY);
    }

    /// <summary>
    /// With a pick in the settings and a frame present, the pick is an offset from info.Origin. The
    /// nearest text wins if it lies within tolerance, and only texts on the picked layer count
    /// unless that layer name is empty. Otherwise ScoreText rates every text, and the top one is
    /// used only if it scores at least 40; if not, the resource string is returned.
    /// </summary>
    public static string PickBestText(LayoutInfo info, global::CadTools.PlotSettings2 set)
    {
        BlockItem frame = info.Frame;
        if (set.HasPick && frame != null)
        {
            var (originX, originY) = info.Origin;
            double pickX = originX + set.PickedOffsetX;
            double pickY = originY + set.PickedOffsetY;
            // Tolerance scales with the frame: 3% of its longer side, but never under 3. Example:
            // a 420 by 297 frame gives max(3, 12.6) = 12.6, and a 50 by 40 frame gives 3.
            double tolerance = Math.Max(3.0, 0.03 * Math.Max(frame.Width, frame.Height));
            TextItem nearest = null;
            double nearestDistance = double.MaxValue;
            foreach (TextItem text in info.Texts)
            {
                if (set.PickedLayer.Length <= 0 || text.Layer.Equals(set.PickedLayer, StringComparison.OrdinalIgnoreCase))
                {
                    double distance = Math.Sqrt((text.X - pickX) * (text.X - pickX) + (text.Y - pickY) * (text.Y - pickY));
                    // Strict less-than keeps the first text in list order among texts at equal
                    // distance.
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearest = text;
                    }
                }
            }
            if (nearest != null && nearestDistance <= tolerance)
            {
                return CleanText(nearest.Content);
            }
        }
        TextItem best = null;
        double bestScore = double.MinValue;
        foreach (TextItem candidate in info.Texts)
        {
            double score = ScoreText(candidate, info, set);
            if (score > bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }
        // Example: a text containing '/' (+30) on a matching layer (+20), with no penalties,
        // reaches 50 before position terms and passes.
        if (best == null || !(bestScore >= 40.0))
        {
            return Resources.Strings.w();
        }
        return CleanText(best.Content);
    }

    /// <summary>
    /// Texts that are empty or longer than 40 characters score -100 at once. Otherwise bonuses and
    /// penalties add up from the resource patterns, slashes, spaces, dots, a length over 28,
    /// layer-name fragments, user layer hints, the attribute flag and the position in the frame.
    /// </summary>
    private static double ScoreText(TextItem t, LayoutInfo info, global::CadTools.PlotSettings2 set)
    {
        string text = t.Content.Trim();
        if (text.Length == 0 || text.Length > 40)
        {
            return -100.0;
        }
        double score = 0.0;
        if (Regex.IsMatch(text, Resources.Strings.Vz()))
        {
            score += 10.0;
        }
        if (text.Contains('/'))
        {
            score += 30.0;
        }
        if (Regex.IsMatch(text, Resources.Strings.vA()))
        {
            score += 20.0;
        }
        if (Regex.IsMatch(text, Resources.Strings.va()))
        {
            score += 6.0;
        }
        if (text.Contains(' '))
        {
            score -= 12.0;
        }
        if (Regex.IsMatch(text, Resources.Strings.vB()))
        {
            score -= 60.0;
        }
        if (text.Contains('.'))
        {
            score -= 6.0;
        }
        if (text.Length > 28)
        {
            score -= 20.0;
        }
        if (Regex.IsMatch(text, Resources.Strings.vb()))
        {
            score -= 50.0;
        }
        if (Regex.IsMatch(text, Resources.Strings.vC()))
        {
            score -= 50.0;
        }
        // The layer name is upper-cased invariantly, and the hints below are upper-cased the same
        // way, so matching ignores case.
        string layer = (t.Layer ?? Resources.Strings.w()).ToUpperInvariant();
        if (layer.Contains(Resources.Strings.vc()) || layer.Contains(Resources.Strings.vD()) || layer.Contains(Resources.Strings.vd()) || layer.Contains(Resources.Strings.vE()))
        {
            score += 20.0;
        }
        if (!string.IsNullOrWhiteSpace(set.NumberLayerHint))
        {
            // Hints are split on '|' and blank entries are dropped. Only the first hint that
            // matches adds 20. Example: "ANNO|NUM" on layer "NUM-ANNO" adds 20 once.
            string[] hints = set.NumberLayerHint.Split(new char[1] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < hints.Length; i++)
            {
                if (layer.Contains(hints[i].Trim().ToUpperInvariant()))
                {
                    score += 20.0;
                    break;
                }
            }
        }
        if (t.IsAttribute)
        {
            score += 8.0;
        }
        // Position terms need a frame with positive size, because relX and relY divide by its
        // width and height.
        BlockItem frame = info.Frame;
        if (frame != null && frame.HasSize && frame.Width > 0.0 && frame.Height > 0.0)
        {
            // relX and relY are fractions from the frame's lower-left corner, 0 to 1 inside the
            // frame. Right half +6, else -6; lower 35% +6, else -6; relX over 0.75 with relY under
            // 0.25 adds 6 more. Example: a text at (400,20) in a 420 by 297 frame at (0,0) gives
            // about 0.95 and 0.07, so +18.
            double relX = (t.X - frame.MinX) / frame.Width;
            double relY = (t.Y - frame.MinY) / frame.Height;
            if (relX > 0.5)
            {
                score += 6.0;
            }
            else
            {
                score -= 6.0;
            }
            if (relY < 0.35)
            {
                score += 6.0;
            }
            else
            {
                score -= 6.0;
            }
            if (relX > 0.75 && relY < 0.25)
            {
                score += 6.0;
            }
        }
        return score;
    }

    /// <summary>
    /// Trims the text, then applies the regex replacement from the resource strings.
    /// </summary>
    private static string CleanText(string s)
    {
        return Regex.Replace(s.Trim(), Resources.Strings.ve(), Resources.Strings.Bx());
    }

    /// <summary>
    /// Returns the longer and shorter sides of the measured bounds when both exceed 1. Otherwise it
    /// uses the frame block if it has a size, and otherwise returns 0 by 0. Example: bounds 297 by
    /// 420 give (420, 297).
    /// </summary>
    public static (double LongMm, double ShortMm) GetSheetSize(LayoutInfo li)
    {
        if (li.BoundsW > 1.0 && li.BoundsH > 1.0)
        {
            return (LongMm: Math.Max(li.BoundsW, li.BoundsH), ShortMm: Math.Min(li.BoundsW, li.BoundsH));
        }
        BlockItem frame = li.Frame;
        if (frame != null && frame.HasSize)
        {
            return (LongMm: Math.Max(frame.Width, frame.Height), ShortMm: Math.Min(frame.Width, frame.Height));
        }
        return (LongMm: 0.0, ShortMm: 0.0);
    }
}
