/*
 * Registers a set of AutoCAD commands whose bodies do no drawing work themselves: each one only
 * passes two values taken from Strings to BundleLoader.LoadMenu. The commands fall into five
 * classes, and within a class the first argument is mostly shared while the second differs per
 * command, so what a command does depends on that pair and on LoadMenu. No class holds fields, and
 * no call order is needed between commands, because each method runs on its own when the user
 * enters its name. All of them carry UsePickSet, so AutoCAD keeps objects the user selected before
 * entering the name as the pickfirst selection instead of clearing it.
 */
using Acrx = Autodesk.AutoCAD.Runtime;
using Resources;

namespace CadTools
{
    /// <summary>
    /// Eight commands share Strings.qS() as the first argument, so a new command in this group
    /// pairs qS() with a new second value. Since the command methods are instance methods, AutoCAD
    /// creates an instance of this class per document the first time one of its commands runs; with
    /// no fields, those instances carry nothing between calls.
    /// </summary>
    public class EditCommands
    {
        /// <summary>
        /// The string in the attribute, not the C# method name, is what the user enters. Renaming
        /// ArcArray leaves the command unchanged, while editing XN_ARCARRAY changes the name
        /// anything invoking the command must use.
        /// </summary>
        [Acrx.CommandMethod("XN_ARCARRAY", Acrx.CommandFlags.UsePickSet)]
        public void ArcArray()
        {
            // C# evaluates the arguments left to right, so qS() runs before Cl(). Nothing is
            // caught here, so an exception from either Strings call or from LoadMenu reaches
            // AutoCAD's command handling, and any return value of LoadMenu is dropped.
            BundleLoader.LoadMenu(Strings.qS(), Strings.Cl());
        }

        [Acrx.CommandMethod("XN_TXTLINESP", Acrx.CommandFlags.UsePickSet)]
        public void TextLineSpacing()
        {
            BundleLoader.LoadMenu(Strings.qS(), Strings.Dm());
        }

        [Acrx.CommandMethod("XN_UNDERLINE", Acrx.CommandFlags.UsePickSet)]
        public void Underline()
        {
            BundleLoader.LoadMenu(Strings.qS(), Strings.dl());
        }

        /// <summary>
        /// XN_BLKRENAME and XN_CHBLKNAME are separate registrations with different second values
        /// (dv versus dt), so they are distinct commands despite their similar names.
        /// </summary>
        [Acrx.CommandMethod("XN_BLKRENAME", Acrx.CommandFlags.UsePickSet)]
        public void RenameBlock()
        {
            BundleLoader.LoadMenu(Strings.qS(), Strings.dv());
        }

        [Acrx.CommandMethod("XN_CHBLKNAME", Acrx.CommandFlags.UsePickSet)]
        public void ChangeBlockName()
        {
            BundleLoader.LoadMenu(Strings.qS(), Strings.dt());
        }

        [Acrx.CommandMethod("XN_DIMSLOPE", Acrx.CommandFlags.UsePickSet)]
        public void DimSlope()
        {
            BundleLoader.LoadMenu(Strings.qS(), Strings.cs());
        }

        [Acrx.CommandMethod("XN_CROSSBRK", Acrx.CommandFlags.UsePickSet)]
        public void CrossBreak()
        {
            BundleLoader.LoadMenu(Strings.qS(), Strings.bx());
        }

        [Acrx.CommandMethod("XN_BLKLINK", Acrx.CommandFlags.UsePickSet)]
        public void LinkBlock()
        {
            BundleLoader.LoadMenu(Strings.qS(), Strings.Em());
        }
    }

    /// <summary>
    /// Nine commands on Strings.qs() with a lower-case s. C# names are case-sensitive, so qs is a
    /// different member from qS in EditCommands, and moving a command between the two classes means
    /// changing that argument too.
    /// </summary>
    public class UtilityCommands
    {
        [Acrx.CommandMethod("XN_FIXLEN", Acrx.CommandFlags.UsePickSet)]
        public void FixLength()
        {
            BundleLoader.LoadMenu(Strings.qs(), Strings.bw());
        }

        [Acrx.CommandMethod("XN_PLREV", Acrx.CommandFlags.UsePickSet)]
        public void PolylineReverse()
        {
            BundleLoader.LoadMenu(Strings.qs(), Strings.Ce());
        }

        [Acrx.CommandMethod("XN_BIGBRK", Acrx.CommandFlags.UsePickSet)]
        public void BigBreak()
        {
            BundleLoader.LoadMenu(Strings.qs(), Strings.Cg());
        }

        [Acrx.CommandMethod("XN_DIMUNASSOC", Acrx.CommandFlags.UsePickSet)]
        public void DimUnassociate()
        {
            BundleLoader.LoadMenu(Strings.qs(), Strings.cq());
        }

        [Acrx.CommandMethod("XN_TXTSELSP", Acrx.CommandFlags.UsePickSet)]
        public void TextSelectSpacing()
        {
            BundleLoader.LoadMenu(Strings.qs(), Strings.De());
        }

        [Acrx.CommandMethod("XN_BLKANG", Acrx.CommandFlags.UsePickSet)]
        public void BlockAngle()
        {
            BundleLoader.LoadMenu(Strings.qs(), Strings.Ea());
        }

        [Acrx.CommandMethod("XN_BLKFAST", Acrx.CommandFlags.UsePickSet)]
        public void BlockFast()
        {
            BundleLoader.LoadMenu(Strings.qs(), Strings.Eb());
        }

        /// <summary>
        /// The two export-style commands below differ only in the second argument: dd here, dm for
        /// XN_CAD2XLS.
        /// </summary>
        [Acrx.CommandMethod("XN_CAD2TXT", Acrx.CommandFlags.UsePickSet)]
        public void CadToText()
        {
            BundleLoader.LoadMenu(Strings.qs(), Strings.dd());
        }

        [Acrx.CommandMethod("XN_CAD2XLS", Acrx.CommandFlags.UsePickSet)]
        public void CadToExcel()
        {
            // dm is distinct from Dm, which XN_TXTLINESP in EditCommands uses; case alone
            // separates them.
            BundleLoader.LoadMenu(Strings.qs(), Strings.dm());
        }
    }

    /// <summary>
    /// Eight commands sharing Strings.qT() as the first argument, again distinct by case from qt in
    /// RailCommands.
    /// </summary>
    public class CoordinateCommands
    {
        [Acrx.CommandMethod("XN_DUALOFFSET", Acrx.CommandFlags.UsePickSet)]
        public void DualOffset()
        {
            BundleLoader.LoadMenu(Strings.qT(), Strings.bo());
        }

        [Acrx.CommandMethod("XN_3VIEW", Acrx.CommandFlags.UsePickSet)]
        public void ThreeView()
        {
            BundleLoader.LoadMenu(Strings.qT(), Strings.bz());
        }

        [Acrx.CommandMethod("XN_GETCOORD", Acrx.CommandFlags.UsePickSet)]
        public void GetCoordinate()
        {
            BundleLoader.LoadMenu(Strings.qT(), Strings.cu());
        }

        [Acrx.CommandMethod("XN_SAVESEL", Acrx.CommandFlags.UsePickSet)]
        public void SaveSelection()
        {
            // Cx, used by XN_SAVESEL, and cx, used by XN_RESETCOORD below, are two different
            // members; swapping their case would swap which value each command passes.
            BundleLoader.LoadMenu(Strings.qT(), Strings.Cx());
        }

        [Acrx.CommandMethod("XN_NUMBER", Acrx.CommandFlags.UsePickSet)]
        public void Number()
        {
            BundleLoader.LoadMenu(Strings.qT(), Strings.dp());
        }

        [Acrx.CommandMethod("XN_RESETCOORD", Acrx.CommandFlags.UsePickSet)]
        public void ResetCoordinate()
        {
            BundleLoader.LoadMenu(Strings.qT(), Strings.cx());
        }

        [Acrx.CommandMethod("XN_WORDLIB", Acrx.CommandFlags.UsePickSet)]
        public void WordLibrary()
        {
            BundleLoader.LoadMenu(Strings.qT(), Strings.dn());
        }

        [Acrx.CommandMethod("XN_BLKBASE", Acrx.CommandFlags.UsePickSet)]
        public void BlockBase()
        {
            BundleLoader.LoadMenu(Strings.qT(), Strings.dx());
        }
    }

    /// <summary>
    /// Only two commands, both on Strings.qt(), lower-case t, unlike the qT() used by
    /// CoordinateCommands.
    /// </summary>
    public class RailCommands
    {
        [Acrx.CommandMethod("XN_SPL2RAIL", Acrx.CommandFlags.UsePickSet)]
        public void SplineToRail()
        {
            BundleLoader.LoadMenu(Strings.qt(), Strings.bm());
        }

        [Acrx.CommandMethod("XN_CIRSIZE", Acrx.CommandFlags.UsePickSet)]
        public void CircleSize()
        {
            BundleLoader.LoadMenu(Strings.qt(), Strings.by());
        }
    }

    /// <summary>
    /// Thirty-eight commands in five runs keyed by the first argument: qU for the ten from XN_CLINE
    /// to XN_TIPBOX, qu for the ten from XN_ARROW to XN_BISECT, qV for the ten from XN_WAVE to
    /// XN_CRECT, qv for XN_TREE alone, and qW for the nine from XN_GRASS to XN_PIPE. The second
    /// arguments run in order through eq to ez, Fa to Fz, and fa to fd.
    /// </summary>
    public class ShapeCommands
    {
        /// <summary>
        /// Five private constants holding .lsp file names numbered 13 to 17. Because they are
        /// const, their text is compiled as a literal into any expression in this class that names
        /// them, and no code outside the class can reach them.
        /// </summary>
        private const string F13 = "xn-tools13.lsp";

        private const string F14 = "xn-tools14.lsp";

        private const string F15 = "xn-tools15.lsp";

        private const string F16 = "xn-tools16.lsp";

        private const string F17 = "xn-tools17.lsp";

        [Acrx.CommandMethod("XN_CLINE", Acrx.CommandFlags.UsePickSet)]
        public void CLine()
        {
            // Start of the qU run, which ends at XN_TIPBOX.
            BundleLoader.LoadMenu(Strings.qU(), Strings.eq());
        }

        [Acrx.CommandMethod("XN_CCIRC", Acrx.CommandFlags.UsePickSet)]
        public void CCircle()
        {
            BundleLoader.LoadMenu(Strings.qU(), Strings.er());
        }

        [Acrx.CommandMethod("XN_BREAKLN", Acrx.CommandFlags.UsePickSet)]
        public void BreakLine()
        {
            BundleLoader.LoadMenu(Strings.qU(), Strings.es());
        }

        [Acrx.CommandMethod("XN_ELEV", Acrx.CommandFlags.UsePickSet)]
        public void Elevation()
        {
            BundleLoader.LoadMenu(Strings.qU(), Strings.et());
        }

        [Acrx.CommandMethod("XN_ZB", Acrx.CommandFlags.UsePickSet)]
        public void ZoneBoundary()
        {
            BundleLoader.LoadMenu(Strings.qU(), Strings.eu());
        }

        [Acrx.CommandMethod("XN_SECTION", Acrx.CommandFlags.UsePickSet)]
        public void Section()
        {
            BundleLoader.LoadMenu(Strings.qU(), Strings.ev());
        }

        [Acrx.CommandMethod("XN_ROUGH", Acrx.CommandFlags.UsePickSet)]
        public void Rough()
        {
            BundleLoader.LoadMenu(Strings.qU(), Strings.ew());
        }

        [Acrx.CommandMethod("XN_DATUM", Acrx.CommandFlags.UsePickSet)]
        public void Datum()
        {
            BundleLoader.LoadMenu(Strings.qU(), Strings.ex());
        }

        [Acrx.CommandMethod("XN_REVBOX", Acrx.CommandFlags.UsePickSet)]
        public void RevisionBox()
        {
            BundleLoader.LoadMenu(Strings.qU(), Strings.ey());
        }

        [Acrx.CommandMethod("XN_TIPBOX", Acrx.CommandFlags.UsePickSet)]
        public void TipBox()
        {
            BundleLoader.LoadMenu(Strings.qU(), Strings.ez());
        }

        [Acrx.CommandMethod("XN_ARROW", Acrx.CommandFlags.UsePickSet)]
        public void Arrow()
        {
            // The first argument switches here to lower-case qu(). Copying a neighbour from the
            // run above without changing it would pair Fa with qU instead.
            BundleLoader.LoadMenu(Strings.qu(), Strings.Fa());
        }

        [Acrx.CommandMethod("XN_HOLE", Acrx.CommandFlags.UsePickSet)]
        public void Hole()
        {
            BundleLoader.LoadMenu(Strings.qu(), Strings.Fb());
        }

        [Acrx.CommandMethod("XN_TABLE", Acrx.CommandFlags.UsePickSet)]
        public void Table()
        {
            BundleLoader.LoadMenu(Strings.qu(), Strings.Fc());
        }

        [Acrx.CommandMethod("XN_STAR", Acrx.CommandFlags.UsePickSet)]
        public void Star()
        {
            BundleLoader.LoadMenu(Strings.qu(), Strings.Fd());
        }

        [Acrx.CommandMethod("XN_STAIR", Acrx.CommandFlags.UsePickSet)]
        public void Stair()
        {
            BundleLoader.LoadMenu(Strings.qu(), Strings.Fe());
        }

        [Acrx.CommandMethod("XN_NORTH", Acrx.CommandFlags.UsePickSet)]
        public void North()
        {
            BundleLoader.LoadMenu(Strings.qu(), Strings.Ff());
        }

        [Acrx.CommandMethod("XN_SOLIDCIR", Acrx.CommandFlags.UsePickSet)]
        public void SolidCircle()
        {
            BundleLoader.LoadMenu(Strings.qu(), Strings.Fg());
        }

        [Acrx.CommandMethod("XN_WELDSYM", Acrx.CommandFlags.UsePickSet)]
        public void WeldSymbol()
        {
            BundleLoader.LoadMenu(Strings.qu(), Strings.Fh());
        }

        [Acrx.CommandMethod("XN_PERP", Acrx.CommandFlags.UsePickSet)]
        public void Perpendicular()
        {
            BundleLoader.LoadMenu(Strings.qu(), Strings.Fi());
        }

        [Acrx.CommandMethod("XN_BISECT", Acrx.CommandFlags.UsePickSet)]
        public void Bisect()
        {
            BundleLoader.LoadMenu(Strings.qu(), Strings.Fj());
        }

        [Acrx.CommandMethod("XN_WAVE", Acrx.CommandFlags.UsePickSet)]
        public void Wave()
        {
            // The first argument switches again, to qV(), for the ten commands through XN_CRECT.
            BundleLoader.LoadMenu(Strings.qV(), Strings.Fk());
        }

        [Acrx.CommandMethod("XN_CONCAVE", Acrx.CommandFlags.UsePickSet)]
        public void ConcaveArc()
        {
            BundleLoader.LoadMenu(Strings.qV(), Strings.Fl());
        }

        [Acrx.CommandMethod("XN_SAW", Acrx.CommandFlags.UsePickSet)]
        public void Saw()
        {
            BundleLoader.LoadMenu(Strings.qV(), Strings.Fm());
        }

        [Acrx.CommandMethod("XN_CONCIRC", Acrx.CommandFlags.UsePickSet)]
        public void ConcentricCircle()
        {
            BundleLoader.LoadMenu(Strings.qV(), Strings.Fn());
        }

        [Acrx.CommandMethod("XN_PIPECUT", Acrx.CommandFlags.UsePickSet)]
        public void PipeCut()
        {
            BundleLoader.LoadMenu(Strings.qV(), Strings.Fo());
        }

        [Acrx.CommandMethod("XN_WIDTHLN", Acrx.CommandFlags.UsePickSet)]
        public void WidthLine()
        {
            BundleLoader.LoadMenu(Strings.qV(), Strings.Fp());
        }

        [Acrx.CommandMethod("XN_INSUL", Acrx.CommandFlags.UsePickSet)]
        public void Insulation()
        {
            BundleLoader.LoadMenu(Strings.qV(), Strings.Fq());
        }

        [Acrx.CommandMethod("XN_SOLIDFILL", Acrx.CommandFlags.UsePickSet)]
        public void SolidFill()
        {
            BundleLoader.LoadMenu(Strings.qV(), Strings.Fr());
        }

        [Acrx.CommandMethod("XN_DATETIME", Acrx.CommandFlags.UsePickSet)]
        public void DateTime()
        {
            BundleLoader.LoadMenu(Strings.qV(), Strings.Fs());
        }

        [Acrx.CommandMethod("XN_CRECT", Acrx.CommandFlags.UsePickSet)]
        public void CustomRect()
        {
            BundleLoader.LoadMenu(Strings.qV(), Strings.Ft());
        }

        [Acrx.CommandMethod("XN_TREE", Acrx.CommandFlags.UsePickSet)]
        public void Tree()
        {
            // XN_TREE is the only command in this class that uses qv(), so it sits alone between
            // the qV and qW runs.
            BundleLoader.LoadMenu(Strings.qv(), Strings.Fu());
        }

        [Acrx.CommandMethod("XN_GRASS", Acrx.CommandFlags.UsePickSet)]
        public void Grass()
        {
            // The qW run starts here and continues to the end of the class, with second arguments
            // Fv through fd.
            BundleLoader.LoadMenu(Strings.qW(), Strings.Fv());
        }

        [Acrx.CommandMethod("XN_GEAR", Acrx.CommandFlags.UsePickSet)]
        public void Gear()
        {
            BundleLoader.LoadMenu(Strings.qW(), Strings.Fw());
        }

        [Acrx.CommandMethod("XN_SPROCKET", Acrx.CommandFlags.UsePickSet)]
        public void Sprocket()
        {
            BundleLoader.LoadMenu(Strings.qW(), Strings.Fx());
        }

        [Acrx.CommandMethod("XN_STAMP", Acrx.CommandFlags.UsePickSet)]
        public void Stamp()
        {
            BundleLoader.LoadMenu(Strings.qW(), Strings.Fy());
        }

        [Acrx.CommandMethod("XN_TRACE", Acrx.CommandFlags.UsePickSet)]
        public void Trace()
        {
            BundleLoader.LoadMenu(Strings.qW(), Strings.Fz());
        }

        [Acrx.CommandMethod("XN_HELIX", Acrx.CommandFlags.UsePickSet)]
        public void Helix()
        {
            BundleLoader.LoadMenu(Strings.qW(), Strings.fa());
        }

        [Acrx.CommandMethod("XN_ARC2P", Acrx.CommandFlags.UsePickSet)]
        public void Arc2Points()
        {
            BundleLoader.LoadMenu(Strings.qW(), Strings.fb());
        }

        [Acrx.CommandMethod("XN_ARCFILLET", Acrx.CommandFlags.UsePickSet)]
        public void ArcFillet()
        {
            BundleLoader.LoadMenu(Strings.qW(), Strings.fc());
        }

        [Acrx.CommandMethod("XN_PIPE", Acrx.CommandFlags.UsePickSet)]
        public void Pipe()
        {
            // XN_PIPE is distinct from XN_PIPECUT above. The two differ in both arguments: qW with
            // fd here, and qV with Fo there.
            BundleLoader.LoadMenu(Strings.qW(), Strings.fd());
        }
    }
}
