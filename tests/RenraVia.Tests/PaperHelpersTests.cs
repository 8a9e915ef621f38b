/*
 * Unit cases for the plot helpers: ratio parsing, scale keys and their dropdown text, and
 * lineweight toggle labels. They also cover the file name and paper text a SheetEntry derives.
 * Nothing here touches application data, so the class is outside the AppData collection.
 */
using CadTools;
using Licensing;
using Xunit;
using S = Resources.Strings;

namespace RenraVia.Tests
{
    public class PaperHelpersTests
    {
        /// <summary>
        /// A colon, a full-width equals sign or an x separates millimetres from units, and a lone
        /// number n reads as 1:n. A zero, three parts or a blank string fail and leave both outputs
        /// at 1.
        /// </summary>
        [Theory]
        [InlineData("1:50", true, 1, 50)]
        [InlineData("50", true, 1, 50)]
        [InlineData("25＝12.5", true, 25, 12.5)]
        [InlineData("2x3", true, 2, 3)]
        [InlineData("0:5", false, 1, 1)]
        [InlineData("1:2:3", false, 1, 1)]
        [InlineData(" ", false, 1, 1)]
        public void TryParseRatio(string text, bool ok, double mm, double units)
        {
            Assert.Equal(ok, PaperHelpers.TryParseRatio(text, out var a, out var b));
            Assert.Equal((mm, units), (a, b));
        }

        [Fact]
        public void NormalizeScale_KeysAndStandardNames()
        {
            // Null and the unlisted ratio 1:7 both fall back to the same key. Keys are matched
            // after trimming and without regard to case.
            Assert.Equal(S.sQ(), PaperHelpers.NormalizeScale(null));
            Assert.Equal(S.su(), PaperHelpers.NormalizeScale(" " + S.su().ToUpperInvariant()));
            Assert.Equal("1:50", PaperHelpers.NormalizeScale(" 1:50 "));
            Assert.Equal(S.sQ(), PaperHelpers.NormalizeScale("1:7"));
            // Every dropdown item reads back to the key it shows.
            foreach (var key in new[] { S.sQ(), S.su(), "1:100" })
                Assert.Equal(key, PaperHelpers.ScaleFromDisplay(PaperHelpers.ScaleDisplayText(key)));
            Assert.Contains(JobStorage.ScaleCustom, PaperHelpers.DropdownItems);
            Assert.Contains(JobStorage.ScaleFit, PaperHelpers.DropdownItems);
        }

        [Fact]
        public void LineweightOptions_LabelsRoundTripToBool()
        {
            // The dropdown lists exactly these three labels, in this order.
            Assert.Equal(new[] { LineweightOptions.ToggleLabel(S.sq()), LineweightOptions.ToggleLabel(S.Ti()), LineweightOptions.ToggleLabel(S.TJ()) },
                LineweightOptions.DropdownItems);
            foreach (var label in LineweightOptions.DropdownItems)
                Assert.Equal(label, LineweightOptions.ToggleLabel(LineweightOptions.ToggleFromDisplay(label)));
            // The match ignores case, and text that is not a toggle label gives null rather than
            // false.
            Assert.True(LineweightOptions.ToggleAsBool(S.Ti().ToUpperInvariant()));
            Assert.False(LineweightOptions.ToggleAsBool(S.TJ()));
            Assert.Null(LineweightOptions.ToggleAsBool("other"));
        }

        /// <summary>
        /// Slashes become '-', and spaces and dots are trimmed from both ends. A number that is
        /// blank or all dots falls back to the drawing's file name, a separator and the layout.
        /// </summary>
        [Theory]
        [InlineData("A/1 ", "A-1")]
        [InlineData(" .B-2. ", "B-2")]
        [InlineData("  ", null)]
        [InlineData("..", null)]
        public void SheetEntry_SafeFileName(string no, string expected)
        {
            var e = new SheetEntry { DwgPath = "/x/Plan.dwg", Layout = "L1", DrawingNo = no };
            Assert.Equal(expected ?? "Plan" + S.QI() + "L1", e.SafeFileName);
        }

        [Fact]
        public void SheetEntry_PaperDisplay()
        {
            // Media that names an ISO size shows that name with both dimensions. Other media shows
            // the dimensions alone while PaperW is set, and the media name once it is 0. Empty
            // media gives a fixed text.
            var e = new SheetEntry { OwnMedia = "ISO_A3_(420.00_x_297.00_MM)", PaperW = 420, PaperH = 297 };
            Assert.Equal(S.sM() + "A3" + S.SZ() + "420" + S.sN() + "297", e.PaperDisplay);
            e.OwnMedia = "Letter";
            Assert.Equal("420" + S.sN() + "297", e.PaperDisplay);
            e.PaperW = 0;
            Assert.Equal("Letter", e.PaperDisplay);
            e.OwnMedia = "";
            Assert.Equal(S.sn(), e.PaperDisplay);
        }
    }
}
