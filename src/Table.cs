/*
 * Lays out a table and draws it into a Rhino document. Header cells fix the column count, and
 * content cells are poured row by row into an object grid whose slots hold either a Cell or the
 * span marker string. ComputeLayout must run before Draw or DebugPrint: BuildGrid fills _grid,
 * _nCols and _nRows, then ComputeColWidths and ComputeRowHeights size every column and row from
 * text measured by briefly adding text objects to the active document. Draw walks the grid and
 * adds a border curve and, where there is text, a text object per owning cell. It groups them
 * under one name, which it returns, and stores that name, plus the source JSON and origin when
 * given, as user strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace SpiderTable
{
    public class Table
    {
        public const int ALIGN_LEFT = 1;
        public const int ALIGN_CENTER = 2;
        public const int ALIGN_RIGHT = 4;
        
        public const int JUST_BOTTOM = 0x10000;
        public const int JUST_MIDDLE = 0x20000;
        public const int JUST_TOP = 0x40000;

        /// <summary>
        /// Stored in grid slots that a span covers but does not own; Draw and DebugPrint compare
        /// against it to skip or label those slots.
        /// </summary>
        private const string SPAN_OCCUPIED = "SPAN_OCCUPIED";

        public TableProperties Properties { get; set; }
        public Dictionary<string, Cell> Header { get; set; }
        public List<Cell> Content { get; set; }

        /// <summary>
        /// After BuildGrid, every slot in rows 0 to _nRows-1 holds either a Cell or SPAN_OCCUPIED,
        /// because gaps are filled with empty cells.
        /// </summary>
        private object[,] _grid; // Can contain Cell or string "SPAN_OCCUPIED"
        /// <summary>
        /// Widths are indexed by column and heights by row; ComputeLayout sets them and Draw reads
        /// them to place each cell.
        /// </summary>
        private double[] _colWidths;
        private double[] _rowHeights;
        private int _nCols;
        private int _nRows;

        public Table(TableProperties properties = null, Dictionary<string, Cell> header = null, List<Cell> content = null)
        {
            Properties = properties ?? new TableProperties();
            Header = header ?? new Dictionary<string, Cell>();
            Content = content ?? new List<Cell>();
        }

        /// <summary>
        /// Keeps only keys that parse as non-negative integers and orders them numerically rather
        /// than as text, so "10" follows "2". Key "-1" and non-numeric keys are left out here;
        /// BuildGrid reads "-1" separately as the merged header.
        /// </summary>
        private List<Cell> GetHeaderCellsInOrder()
        {
            return Header
                .Where(kv => int.TryParse(kv.Key, out int k) && k >= 0) // Include 0 for header row
                .OrderBy(kv => int.Parse(kv.Key))
                .Select(kv => kv.Value)
                .ToList();
        }

        /// <summary>
        /// Padding applies to each side of a cell; it falls back to 4.0 when Properties is null or
        /// its Padding has no value.
        /// </summary>
        private double GetPadding(double defaultPadding = 4.0)
        {
            return Properties?.Padding ?? defaultPadding;
        }

        /// <summary>
        /// The cache is static, so measurements are shared by every Table in the process. Zero
        /// results are cached too, so a key measured while no document was active stays zero from
        /// then on.
        /// </summary>
        private static Dictionary<(string text, double height, string font, bool bold), (double width, double height)> _textBBoxCache = new Dictionary<(string text, double height, string font, bool bold), (double width, double height)>();

        /// <summary>
        /// Measures rendered text by adding a temporary left-bottom justified text object at the
        /// world origin, reading its bounding box and deleting the object again. Both sizes are
        /// rounded to whole model units, e.g. a box 23.6 wide gives 24. Empty text, no active
        /// document, a failed add or a missing bounding box all give (0, 0).
        /// </summary>
        private (double width, double height) MeasureTextBBoxRhino(string text, double height, string font = "Arial", bool bold = false)
        {
            if (string.IsNullOrEmpty(text)) return (0.0, 0.0);
            var cacheKey = (text, height, font, bold);
            if (_textBBoxCache.ContainsKey(cacheKey)) return _textBBoxCache[cacheKey];

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) 
            {
                _textBBoxCache[cacheKey] = (0.0, 0.0);
                return (0.0, 0.0);
            }

            var plane = new Plane(Point3d.Origin, Vector3d.ZAxis);
            var textEnt = new TextEntity
            {
                Plane = plane,
                Text = text,
                TextHeight = height,
                Justification = TextJustification.Left | TextJustification.Bottom
            };

            // Use desired weight and style, let Rhino handle font aliasing
            if (bold)
            {
                textEnt.Font = new Font(font, Font.FontWeight.Bold, Font.FontStyle.Upright, false, false);
            }
            else
            {
                textEnt.Font = new Font(font, Font.FontWeight.Normal, Font.FontStyle.Upright, false, false);
            }

            var id = doc.Objects.AddText(textEnt);
            if (id == Guid.Empty)
            {
                _textBBoxCache[cacheKey] = (0.0, 0.0);
                return (0.0, 0.0);
            }

            // The bounding box is read before the delete on the next line, because once the object
            // is deleted it can no longer be looked up.
            var bbox = doc.Objects.FindId(id)?.Geometry.GetBoundingBox(true);
            doc.Objects.Delete(id, true);

            if (bbox == null) 
            {
                _textBBoxCache[cacheKey] = (0.0, 0.0);
                return (0.0, 0.0);
            }
            double width = Math.Round(Math.Abs(bbox.Value.Max.X - bbox.Value.Min.X), 0);
            double heightBB = Math.Round(Math.Abs(bbox.Value.Max.Y - bbox.Value.Min.Y), 0);
            _textBBoxCache[cacheKey] = (width, heightBB);
            return (width, heightBB);
        }

        private double MeasureTextWidthRhino(string text, double height, string font = "Arial", bool bold = false)
        {
            var (width, _) = MeasureTextBBoxRhino(text, height, font, bold);
            return width;
        }

        private double MeasureTextHeightRhino(string text, double height, string font = "Arial", bool bold = false)
        {
            var (_, heightBB) = MeasureTextBBoxRhino(text, height, font, bold);
            return heightBB;
        }

        /// <summary>
        /// A cell needs its text width plus padding on both sides; empty text gives only the
        /// padding, e.g. 8 with padding 4. Size 0 or below falls back to 10 and a null font to
        /// Arial, the same defaults Draw passes to DrawText.
        /// </summary>
        private double MeasureTextWidth(Cell cell, double padding)
        {
            string text = cell.Text ?? "";
            if (string.IsNullOrEmpty(text)) return padding * 2;
            
            double textWidth = MeasureTextWidthRhino(text, cell.Size > 0 ? cell.Size : 10, cell.Font ?? "Arial", cell.Bold);
            return textWidth + padding * 2;
        }

        private double MeasureTextHeight(Cell cell, double padding)
        {
            string text = cell.Text ?? "";
            // Whitespace-only text counts as empty here, so it gets only padding height, while
            // MeasureTextWidth still measures its width.
            if (string.IsNullOrWhiteSpace(text)) return padding * 2;
            
            double textHeight = MeasureTextHeightRhino(text, cell.Size > 0 ? cell.Size : 10, cell.Font ?? "Arial", cell.Bold);
            return textHeight + padding * 2;
        }

        /// <summary>
        /// Column count is the sum of the header colspans, each counted as at least 1. With no
        /// numeric header keys, the method returns early with _nCols set to 0 and leaves _grid and
        /// _nRows as they were.
        /// </summary>
        private void BuildGrid(bool renderHeaders = true)
        {
            // Check if first header is y=-1 (merged header)
            Cell mergedHeaderCell = null;
            if (Header.ContainsKey("-1"))
            {
                mergedHeaderCell = Header["-1"];
            }

            // Get header cells in order (only those with key >= 0)
            List<Cell> headerCells = GetHeaderCellsInOrder();
            
            // Calculate header dimensions first
            _nCols = headerCells.Sum(cell => Math.Max(1, cell.Colspan));
            
            if (_nCols == 0) return;

            // Calculate header rows including rowspan
            int nHeaderRows = 0;
            if (renderHeaders)
            {
                // Header rows are one base row, plus one when a merged header exists, plus the
                // tallest header rowspan minus one. For example, a merged header with header
                // rowspans 1 and 2 gives 2 + 1 = 3 rows.
                int nHeaderBaseRows = mergedHeaderCell != null ? 2 : 1; // +1 for merged header if exists
                int nExtraHeaderRows = 0;
                
                if (headerCells.Count > 0)
                {
                    // Find maximum rowspan among header cells
                    int maxHeaderRowspan = headerCells.Max(cell => cell.Rowspan);
                    nExtraHeaderRows = Math.Max(0, maxHeaderRowspan - 1); // Extra rows beyond the first
                }
                
                nHeaderRows = nHeaderBaseRows + nExtraHeaderRows;
            }
            
            // Allocate grid with room for headers + content
            int nContentRows = Content.Count;
            // The grid gets 50 spare rows beyond the header and content counts; every span mark
            // below is bounded by this size.
            int maxGridRows = nHeaderRows + nContentRows + 50; // Extra space for rowspan
            _grid = new object[maxGridRows, _nCols];

            // Place header rows (0..nHeaderRows-1) only if renderHeaders is true
            if (renderHeaders)
            {
                if (mergedHeaderCell != null)
                {
                    // The merged header copy always spans every column, whatever its own colspan
                    // was, and keeps its own rowspan.
                    var mergedCell = new Cell(Math.Max(1, mergedHeaderCell.Rowspan), _nCols, mergedHeaderCell.Text, 
                                            mergedHeaderCell.Bold, mergedHeaderCell.Font, mergedHeaderCell.Size, 
                                            mergedHeaderCell.Alignment, mergedHeaderCell.Justification, mergedHeaderCell.Width);
                    _grid[0, 0] = mergedCell;
                    
                    // Mark the remaining cells in merged row as occupied
                    for (int c = 1; c < _nCols; c++)
                    {
                        _grid[0, c] = SPAN_OCCUPIED;
                    }
                }

                // Numeric header cells start below the merged row when one exists.
                int headerRow = mergedHeaderCell != null ? 1 : 0;
                int headerCol = 0;
                
                foreach (var headerCell in headerCells)
                {
                    if (headerCol >= _nCols) break;
                    
                    // Colspan is clamped to the columns left so a header cannot run past the last
                    // column; the clamped value is not written back to the header cell.
                    int colspan = Math.Min(Math.Max(1, headerCell.Colspan), _nCols - headerCol);
                    int rowspan = Math.Max(1, headerCell.Rowspan);
                    
                    // Place the main header cell
                    _grid[headerRow, headerCol] = headerCell;
                    
                    // Mark additional spans as occupied
                    for (int r = 0; r < rowspan; r++)
                    {
                        for (int cs = 0; cs < colspan; cs++)
                        {
                            if (r == 0 && cs == 0) continue; // Skip the main cell
                            
                            int targetRow = headerRow + r;
                            int targetCol = headerCol + cs;
                            
                            if (targetRow < maxGridRows && targetCol < _nCols)
                            {
                                _grid[targetRow, targetCol] = SPAN_OCCUPIED;
                            }
                        }
                    }
                    
                    headerCol += colspan;
                }
            }

            // Start placing content after headers
            var pending = new Queue<Cell>(Content);
            int row = renderHeaders ? nHeaderRows : 0;
            
            // Find the first empty row after headers (if renderHeaders is true)
            if (renderHeaders && nHeaderRows > 0)
            {
                // When a header row still has a null slot, content starts there, filling gaps
                // beside taller header cells. For example, with headers A (rowspan 2) and B
                // (rowspan 1), row 1 holds [SPAN_OCCUPIED, null], so the first content cell lands
                // at row 1, column 1.
                bool foundEmptyRow = false;
                for (int r = 0; r < nHeaderRows && !foundEmptyRow; r++)
                {
                    for (int c = 0; c < _nCols; c++)
                    {
                        if (_grid[r, c] == null)
                        {
                            row = r;
                            foundEmptyRow = true;
                            break;
                        }
                    }
                }
            }
            
            // Content cells are taken in queue order and put in the next free slot, scanning left
            // to right and then down; slots taken by headers or earlier spans are passed over.
            while (pending.Count > 0 && row < maxGridRows)
            {
                int col = 0;
                
                while (col < _nCols && pending.Count > 0)
                {
                    if (_grid[row, col] != null) // Occupied
                    {
                        col++;
                        continue;
                    }

                    var cell = pending.Dequeue();
                    // As with headers, a span starting near the right edge is cut to the columns
                    // that remain.
                    int colspan = Math.Min(Math.Max(1, cell.Colspan), _nCols - col);
                    int rowspan = Math.Max(1, cell.Rowspan);
                    // The span stops before a slot that a rowspan from an earlier row covers.
                    int freeCols = 1;
                    while (freeCols < colspan && _grid[row, col + freeCols] == null) freeCols++;
                    // The shortened colspan is written back to the cell, so ComputeColWidths and
                    // Draw use the span that was actually placed. For example, colspan 3 at column
                    // 0, with column 2 already covered from above, becomes 2.
                    if (freeCols < colspan) cell.Colspan = colspan = freeCols;

                    // Place the main cell
                    _grid[row, col] = cell;

                    // Mark additional spans as occupied
                    for (int r = 0; r < rowspan; r++)
                    {
                        for (int c = 0; c < colspan; c++)
                        {
                            if (r == 0 && c == 0) continue; // Skip the main cell
                            
                            int targetRow = row + r;
                            int targetCol = col + c;
                            
                            if (targetRow < maxGridRows && targetCol < _nCols)
                            {
                                _grid[targetRow, targetCol] = SPAN_OCCUPIED;
                            }
                        }
                    }

                    // Moving past the whole span keeps the next cell from landing on slots this
                    // cell has just marked.
                    col += colspan;
                }
                row++;
            }

            // Determine actual number of rows used
            int rows = 0;
            // The table ends at the first row whose slots are all null; that row and anything
            // after it are not counted.
            for (int r = 0; r < maxGridRows; r++)
            {
                bool hasContent = false;
                for (int c = 0; c < _nCols; c++)
                {
                    if (_grid[r, c] != null)
                    {
                        hasContent = true;
                        break;
                    }
                }
                if (hasContent) rows = r + 1;
                else break;
            }

            // Fill any remaining null cells with empty cells
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < _nCols; c++)
                {
                    // Gaps become empty 1x1 cells, so each still gets a border and a padding-sized
                    // measurement.
                    if (_grid[r, c] == null)
                    {
                        _grid[r, c] = new Cell(1, 1); // Empty cell
                    }
                }
            }

            _nRows = rows;
        }

        /// <summary>
        /// Columns are sized in two passes. First, each column takes the widest single-column cell
        /// in it, filler cells included. Then each spanning cell is compared with the current sum
        /// of its columns, and any shortfall is split evenly among them. For example, columns of 30
        /// and 40 under a cell needing 100 get (100 - 70) / 2 = 15 each, becoming 45 and 55.
        /// Spanning cells run in row-major order, so each one sees the widening done by earlier
        /// ones.
        /// </summary>
        private void ComputeColWidths(double padding)
        {
            _colWidths = new double[_nCols];

            // First pass: compute minimum width for cells with colspan=1
            for (int row = 0; row < _nRows; row++)
            {
                for (int col = 0; col < _nCols; col++)
                {
                    if (_grid[row, col] is Cell cell && cell.Colspan == 1)
                    {
                        double textWidth = MeasureTextWidth(cell, padding);
                        if (textWidth > _colWidths[col])
                            _colWidths[col] = textWidth;
                    }
                }
            }

            // Second pass: handle colspan > 1 by ensuring total width is sufficient
            for (int row = 0; row < _nRows; row++)
            {
                for (int col = 0; col < _nCols; col++)
                {
                    if (_grid[row, col] is Cell cell && cell.Colspan > 1)
                    {
                        // The span is clamped to the grid edge so the sum stays inside _colWidths.
                        int cs = Math.Min(cell.Colspan, _nCols - col);
                        double textWidth = MeasureTextWidth(cell, padding);
                        
                        double sum = 0;
                        for (int i = 0; i < cs; i++) sum += _colWidths[col + i];
                        
                        if (textWidth > sum)
                        {
                            // Distribute extra width across spanned columns
                            double extra = (textWidth - sum) / cs;
                            for (int i = 0; i < cs; i++) _colWidths[col + i] += extra;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Row heights use the same two passes as ComputeColWidths: single-row cells set each row's
        /// minimum height, then rowspan cells spread any shortfall evenly over the rows they cover.
        /// </summary>
        private void ComputeRowHeights(double padding)
        {
            _rowHeights = new double[_nRows];

            // First pass: compute minimum height for cells with rowspan=1
            for (int row = 0; row < _nRows; row++)
            {
                for (int col = 0; col < _nCols; col++)
                {
                    if (_grid[row, col] is Cell cell && cell.Rowspan == 1)
                    {
                        double textHeight = MeasureTextHeight(cell, padding);
                        if (textHeight > _rowHeights[row])
                            _rowHeights[row] = textHeight;
                    }
                }
            }

            // Second pass: handle rowspan > 1 by ensuring total height is sufficient
            for (int row = 0; row < _nRows; row++)
            {
                for (int col = 0; col < _nCols; col++)
                {
                    if (_grid[row, col] is Cell cell && cell.Rowspan > 1)
                    {
                        // A rowspan that reaches past the last placed row is spread only over the
                        // rows that exist.
                        int rs = Math.Min(cell.Rowspan, _nRows - row);
                        double textHeight = MeasureTextHeight(cell, padding);
                        
                        double sum = 0;
                        for (int i = 0; i < rs; i++) sum += _rowHeights[row + i];
                        
                        if (textHeight > sum)
                        {
                            // Distribute extra height across spanned rows
                            double extra = (textHeight - sum) / rs;
                            for (int i = 0; i < rs; i++) _rowHeights[row + i] += extra;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the grid, then sizes widths before heights. When no rows were placed it returns
        /// without sizing, leaving _colWidths and _rowHeights as they were. The default of false
        /// matches the default in TableParser.GetRenderHeaders.
        /// </summary>
        public void ComputeLayout(bool renderHeaders = false)
        {
            double padding = GetPadding();
            BuildGrid(renderHeaders);
            if (_nRows == 0) return;
            
            ComputeColWidths(padding);
            ComputeRowHeights(padding);
        }

        /// <summary>
        /// Treats origin as the table's bottom-left corner. Rows stack downward from origin.Y plus
        /// the total height, so row 0 is at the top. The group name is the override when it is
        /// non-empty and a random name otherwise, and it is returned even when nothing was drawn
        /// and no group was created.
        /// </summary>
        public string Draw(RhinoDoc doc, Point3d origin, string sourceJson = null, string groupNameOverride = null)
        {
            double padding = GetPadding();
            double totalH = _rowHeights.Sum();
            var drawnGuids = new List<Guid>();

            // Draw all cells
            for (int row = 0; row < _nRows; row++)
            {
                int col = 0;
                while (col < _nCols)
                {
                    var gridCell = _grid[row, col];
                    
                    // Skip occupied cells
                    if (gridCell is string str && str == SPAN_OCCUPIED)
                    {
                        col++;
                        continue;
                    }
                    
                    if (!(gridCell is Cell cell))
                    {
                        col++;
                        continue; // Skip if not a valid cell
                    }
                    
                    // Calculate cell position and size
                    double cellX = origin.X + _colWidths.Take(col).Sum();
                    // Example: with row heights 20 and 30, totalH is 50, so row 1 has its top at
                    // origin.Y + 30 and its bottom at origin.Y.
                    double cellTopY = origin.Y + totalH - _rowHeights.Take(row).Sum();
                    
                    // Spans are clamped to the grid edges so the Skip/Take sums cover only
                    // existing columns and rows.
                    int usedCols = Math.Min(cell.Colspan, _nCols - col);
                    int usedRows = Math.Min(cell.Rowspan, _nRows - row);
                    
                    double cellW = _colWidths.Skip(col).Take(usedCols).Sum();
                    double cellH = _rowHeights.Skip(row).Take(usedRows).Sum();

                    // Draw cell border
                    var guidRect = DrawRectangle(doc, new Point3d(cellX, cellTopY - cellH, origin.Z), cellW, cellH);
                    if (guidRect != Guid.Empty) drawnGuids.Add(guidRect);

                    // Draw cell text
                    if (!string.IsNullOrEmpty(cell.Text))
                    {
                        var (textX, textY) = CalcTextPos(cellX, cellTopY, cellW, cellH, 
                                                       cell.Text, cell.Size, cell.Bold, 
                                                       cell.Alignment, cell.Justification, padding);
                        var guidText = DrawText(doc, cell.Text, new Point3d(textX, textY, origin.Z), 
                                             cell.Size > 0 ? cell.Size : 10, cell.Font ?? "Arial", cell.Bold, cell.Alignment, cell.Justification);
                        if (guidText != Guid.Empty) drawnGuids.Add(guidText);
                    }

                    // Stepping by one is enough, because the other slots of a span hold the marker
                    // and are skipped above.
                    col++;
                }
            }

            // Create group for drawn objects
            string groupName = string.IsNullOrEmpty(groupNameOverride) ? GenerateRandomGroupName() : groupNameOverride;
            if (drawnGuids.Count > 0)
            {
                // The group index returned here is what each drawn object is added to.
                int groupIndex = doc.Groups.Add(groupName);
                foreach (var guid in drawnGuids)
                {
                    doc.Groups.AddToGroup(groupIndex, guid);
                }
                // Also store as user data on each object for robust lookup
                foreach (var guid in drawnGuids)
                {
                    var obj = doc.Objects.FindId(guid);
                    if (obj != null)
                    {
                        // Each object gets the same name, so a table's objects can also be found
                        // by user string, not only through the group.
                        obj.Attributes.SetUserString("SpiderTable_GroupName", groupName);
                        obj.CommitChanges();
                    }
                }
                // Store source JSON and origin as user text on the first object in the group
                if (!string.IsNullOrEmpty(sourceJson))
                {
                    // The JSON and the origin are stored only once, on the first object drawn,
                    // which is the first cell's border.
                    var firstObj = doc.Objects.FindId(drawnGuids[0]);
                    if (firstObj != null)
                    {
                        firstObj.Attributes.SetUserString("SpiderTable_Json", sourceJson);
                        // Store origin as user text
                        var ci = System.Globalization.CultureInfo.InvariantCulture;
                        // The origin is written with the invariant culture as comma-separated
                        // "x,y,z", e.g. "1.5,0,0", so the decimal separator does not depend on the
                        // machine's locale.
                        firstObj.Attributes.SetUserString("SpiderTable_Origin",
                            $"{origin.X.ToString(ci)},{origin.Y.ToString(ci)},{origin.Z.ToString(ci)}");
                        firstObj.CommitChanges();
                    }
                }
            }

            return groupName;
        }

        /// <summary>
        /// Builds a rectangle in a plane parallel to world XY, with its corner at bottomLeft, and
        /// adds it as a closed NURBS curve; Draw keeps the returned id only when it is not
        /// Guid.Empty.
        /// </summary>
        private Guid DrawRectangle(RhinoDoc doc, Point3d bottomLeft, double width, double height)
        {
            var plane = Plane.WorldXY;
            plane.Origin = bottomLeft;
            var rect = new Rectangle3d(plane, width, height);
            var curve = rect.ToNurbsCurve();
            return doc.Objects.AddCurve(curve);
        }

        /// <summary>
        /// Adds text anchored at point. The alignment and justification bit flags are OR'd together
        /// and cast straight to TextJustification, so the anchor is the left, centre or right edge
        /// of the text and its bottom, middle or top line, matching the point CalcTextPos chose.
        /// </summary>
        private Guid DrawText(RhinoDoc doc, string text, Point3d point, double size, string font, bool bold, 
                            int alignment, int justification)
        {
            var plane = new Plane(point, Vector3d.ZAxis);
            // Zero (unset) alignment or justification is centred, as CalcTextPos places it.
            var just = (TextJustification)((alignment == 0 ? ALIGN_CENTER : alignment) | (justification == 0 ? JUST_MIDDLE : justification));
            
            var textEnt = new TextEntity
            {
                Plane = plane,
                Text = text,
                TextHeight = size,
                Justification = just
            };
            
            // Use desired weight and style, let Rhino handle font aliasing
            if (bold)
            {
                textEnt.Font = new Font(font, Font.FontWeight.Bold, Font.FontStyle.Upright, false, false);
            }
            else
            {
                textEnt.Font = new Font(font, Font.FontWeight.Normal, Font.FontStyle.Upright, false, false);
            }
            
            return doc.Objects.AddText(textEnt);
        }

        /// <summary>
        /// Picks the text anchor inside the cell: padding in from the left or right edge or the
        /// horizontal centre, and padding below the top, above the bottom or the vertical middle.
        /// Only exact ALIGN_LEFT, ALIGN_RIGHT, JUST_TOP or JUST_BOTTOM selects an edge; zero or any
        /// other value centres. For example, ALIGN_RIGHT in a cell at x 0, width 50 and padding 4
        /// gives x = 46.
        /// </summary>
        private (double x, double y) CalcTextPos(double cellX, double cellTopY, double cellW, double cellH, 
                                               string text, double size, bool bold, 
                                               int alignment, int justification, double padding)
        {
            double botY = cellTopY - cellH;

            // Calculate X position based on horizontal alignment
            double x;
            if (alignment == ALIGN_LEFT)
                x = cellX + padding;
            else if (alignment == ALIGN_RIGHT)
                x = cellX + cellW - padding;
            else // ALIGN_CENTER
                x = cellX + (cellW / 2.0);

            // Calculate Y position based on vertical justification
            double y;
            if (justification == JUST_TOP)
                y = cellTopY - padding;
            else if (justification == JUST_BOTTOM)
                y = botY + padding;
            else // JUST_MIDDLE
                y = botY + (cellH / 2.0);

            return (x, y);
        }

        /// <summary>
        /// Returns the prefix, an underscore and length characters drawn from letters and digits,
        /// e.g. "Table_" followed by 8 characters; a new Random is created on each call.
        /// </summary>
        private string GenerateRandomGroupName(string prefix = "Table", int length = 8)
        {
            var random = new Random();
            const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            var randomString = new string(Enumerable.Repeat(chars, length)
              .Select(s => s[random.Next(s.Length)]).ToArray());
            return prefix + "_" + randomString;
        }

        /// <summary>
        /// Reads _colWidths and _rowHeights, so it needs ComputeLayout first. It prints one line
        /// per row, showing "[SPAN]" for covered slots, text and spans for cells, and "[NULL]"
        /// otherwise.
        /// </summary>
        public void DebugPrint()
        {
            RhinoApp.WriteLine($"Grid: {_nRows} rows x {_nCols} cols");
            RhinoApp.WriteLine("Col widths: " + string.Join(", ", _colWidths.Select(w => w.ToString("F2"))));
            RhinoApp.WriteLine("Row heights: " + string.Join(", ", _rowHeights.Select(h => h.ToString("F2"))));
            
            for (int r = 0; r < _nRows; r++)
            {
                var cells = new List<string>();
                for (int c = 0; c < _nCols; c++)
                {
                    var gridCell = _grid[r, c];
                    if (gridCell is string str && str == SPAN_OCCUPIED)
                        cells.Add("[SPAN]");
                    else if (gridCell is Cell cell)
                        cells.Add($"\"{cell.Text}\" cs={cell.Colspan} rs={cell.Rowspan}");
                    else
                        cells.Add("[NULL]");
                }
                RhinoApp.WriteLine($"  Row {r}: {string.Join(" | ", cells)}");
            }
        }
    }
}
