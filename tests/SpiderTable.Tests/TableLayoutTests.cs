using System;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace SpiderTable.Tests
{
    /// <summary>
    /// The layout rules that Insert rests on, through TableParser and Table as the server joins
    /// them, read back from DebugPrint and from what Draw puts in the document.
    /// </summary>
    public class TableLayoutTests
    {
        private static string[] Layout(string json)
        {
            var output = new StringWriter();
            var previous = Console.Out;
            Console.SetOut(output);
            try
            {
                var table = TableParser.ParseFromJson(json);
                table.ComputeLayout(TableParser.GetRenderHeaders(json));
                table.DebugPrint();
            }
            finally
            {
                Console.SetOut(previous);
            }
            return output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        [Theory]
        // A merged header spans every column, above the numbered headers and their colspans.
        [InlineData("{'properties':{'renderHeaders':true},'header':{'-1':{'text':'T'},'0':{'text':'a','colspan':2},'1':{'text':'b'}},'content':[{'text':'c'}]}",
            "Row 0: \"T\" cs=3 rs=1 | [SPAN] | [SPAN]",
            "Row 1: \"a\" cs=2 rs=1 | [SPAN] | \"b\" cs=1 rs=1",
            "Row 2: \"c\" cs=1 rs=1 | \"\" cs=1 rs=1 | \"\" cs=1 rs=1")]
        // Headers off: the header only sets the columns, and content starts at the top.
        [InlineData("{'header':{'0':{'text':'a'},'1':{'text':'b'}},'content':[{'text':'c'},{'text':'d'}]}",
            "Row 0: \"c\" cs=1 rs=1 | \"d\" cs=1 rs=1")]
        // Content fills rows in reading order around rowspans and colspans.
        [InlineData("{'header':{'0':{},'1':{},'2':{}},'content':[{'text':'r','rowspan':2},{'text':'s','colspan':2},{'text':'t'},{'text':'u'}]}",
            "Row 0: \"r\" cs=1 rs=2 | \"s\" cs=2 rs=1 | [SPAN]",
            "Row 1: [SPAN] | \"t\" cs=1 rs=1 | \"u\" cs=1 rs=1")]
        // A colspan stops before a slot that a rowspan from the row above covers.
        [InlineData("{'header':{'0':{},'1':{},'2':{}},'content':[{'text':'p'},{'text':'q'},{'text':'r','rowspan':2},{'text':'s'},{'text':'t','colspan':2}]}",
            "Row 0: \"p\" cs=1 rs=1 | \"q\" cs=1 rs=1 | \"r\" cs=1 rs=2",
            "Row 1: \"s\" cs=1 rs=1 | \"t\" cs=1 rs=1 | [SPAN]")]
        // Content also fills the header rows' free slots beside a header rowspan.
        [InlineData("{'properties':{'renderHeaders':true},'header':{'0':{'text':'a','rowspan':2},'1':{'text':'b'}},'content':[{'text':'c'},{'text':'d'}]}",
            "Row 0: \"a\" cs=1 rs=2 | \"b\" cs=1 rs=1",
            "Row 1: [SPAN] | \"c\" cs=1 rs=1",
            "Row 2: \"d\" cs=1 rs=1 | \"\" cs=1 rs=1")]
        // "colspawn" counts only where "colspan" is absent.
        [InlineData("{'header':{'0':{},'1':{}},'content':[{'text':'w','colspawn':2},{'text':'v','colspawn':2,'colspan':1}]}",
            "Row 0: \"w\" cs=2 rs=1 | [SPAN]",
            "Row 1: \"v\" cs=1 rs=1 | \"\" cs=1 rs=1")]
        public void ContentAndHeadersFillTheGrid(string json, params string[] rows)
        {
            // DebugPrint prints the grid size, the column widths and the row heights before the rows.
            Assert.Equal(rows, Layout(json.Replace('\'', '"')).Skip(3));
        }

        [Fact]
        public void SizesComeFromMeasuredTextAndPaddingWithSpansSplitEvenly()
        {
            // Characters are 0.6 of the text size wide in the stand-in; padding is 2 on each side.
            var lines = Layout("{\"properties\":{\"padding\":2},\"header\":{\"0\":{},\"1\":{}},\"content\":[" +
                "{\"text\":\"abcdefghij\",\"colspan\":2},{\"text\":\"q\",\"size\":30,\"rowspan\":2},{\"text\":\"r\"},{\"text\":\"s\"}]}");

            // Columns 22 and 10 from "q" and "r"; the 64-wide span adds 16 to each.
            Assert.Contains("Col widths: 38.00, 26.00", lines);
            // Rows of 14; the 34-high "q" over rows 1 and 2 adds 3 to each.
            Assert.Contains("Row heights: 14.00, 17.00, 17.00", lines);
        }

        [Theory]
        [InlineData(Table.ALIGN_LEFT, Table.JUST_TOP, 4, 14)]
        [InlineData(Table.ALIGN_RIGHT, Table.JUST_BOTTOM, 16, 4)]
        [InlineData(Table.ALIGN_CENTER, Table.JUST_MIDDLE, 10, 9)]
        public void AlignmentAndJustificationPlaceTheText(int alignment, int justification, double x, double y)
        {
            // One cell 20 x 18: "ab" is 12 x 10, with padding 4; the unset size 0 counts as 10.
            var table = TableParser.ParseFromJson("{\"header\":{\"0\":{}},\"content\":[{\"text\":\"ab\",\"size\":0," +
                $"\"alignment\":{alignment},\"justification\":{justification}}}]}}");
            table.ComputeLayout();
            var doc = RhinoDoc.ActiveDoc;
            var group = table.Draw(doc, Point3d.Origin);

            var text = doc.Objects
                .Where(o => o.Attributes.GetUserString("SpiderTable_GroupName") == group)
                .Select(o => o.Geometry)
                .OfType<TextEntity>()
                .Single();
            Assert.Equal((x, y), (text.Plane.Origin.X, text.Plane.Origin.Y));
            Assert.Equal((TextJustification)(alignment | justification), text.Justification);
            Assert.Equal(10, text.TextHeight);
        }
    }
}
