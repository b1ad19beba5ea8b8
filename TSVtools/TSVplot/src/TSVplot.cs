/*
 * Builds a PNG line chart from a tab-separated file. The file is loaded, the x values are chosen,
 * and then each requested column becomes one ZedGraph curve on a single pane. The x values are
 * either row positions or the parsed values of another column. The pane's axes are scaled only
 * after all curves are added, and then the image is rendered and saved. Any non-numeric cell in a
 * plotted or x column aborts the run with an exception.
 */
using Common;
using System;
using System.Linq;
using System.Drawing;
using System.Collections.Generic;
using System.Drawing.Imaging;
using ZedGraph;

namespace TSVtools
{
    /// <summary>
    /// Command-line tool whose options are declared in the constructor and read back by name in
    /// ExecInternal.
    /// </summary>
    class TSVplot : ToolBase
    {
        /// <summary>
        /// Registers every option ExecInternal looks up. The keys given here must match the
        /// dictionary keys used there.
        /// </summary>
        public TSVplot() : base("TSVplot", "Creates a line plot from a TSV file.",
            "Creates a line plot from a TSV file.")
        {

            base.AddInfile("in", "Input TSV file.", true);
            base.AddOutfile("out", "Output PNG file.", true);

            // The only option registered with false as its third argument.
            base.AddString("cols", "Comma-separated list of columns to plot (1-based index or %-prefixed name).",
                           false);

            base.AddString("xcol", "Column used for x-axis values (1-based index or %-prefixed name). If unset, the row index is used as x-axis value.",
                           true);

            base.AddString("xlabel", "X-axis label.", true);
            base.AddString("ylabel", "Y-axis label.", true);
            base.AddString("title", "Title label.", true);

            base.AddDouble("line_width", "Curve line width.", true, 1.0);

            base.AddInt("width", "Plot width in pixels.", true, 1000);
            base.AddInt("height", "Plot height in pixels.", true, 800);

            // Both y limits default to 0. ExecInternal treats equal limits as "not given", so the
            // defaults leave the y range to autoscaling.
            base.AddDouble("ymin", "Minimum y-axis value. If unset, it is automatically determined.",
                           true, 0);

            base.AddDouble("ymax", "Maximum y-axis value. If unset, it is automatically determined.",
                           true, 0);
        }

        /// <summary>
        /// Renders the chart described by the parsed options. Option values arrive as strings and
        /// are converted here, so a non-numeric width or height throws.
        /// </summary>
        public override void ExecInternal(Dictionary<string, string> parsed)
        {
            var tsv = new TSVFile();

            tsv.Load(parsed["in"]);

            var cols = tsv.ConvertColumns(parsed["cols"]);
            tsv.CheckColumns(cols);

            // x-axis values
            List<double> x_coords = new List<double>(Enumerable.Range(0, tsv.RowCount()).Select(x => Convert.ToDouble(x)));

            // An empty xcol keeps the row-index x values. For example, three rows give x = 0, 1,
            // 2.
            if (parsed["xcol"] != "")
            {
                int xcol = tsv.ConvertColumn(parsed["xcol"]);
                tsv.CheckColumn(xcol);

                // Drops the row-index defaults so that x_coords holds exactly the parsed column
                // values, in row order.
                x_coords.Clear();

                List<string> x_data = tsv.GetColumn(xcol);
                for (int j = 0; j < x_data.Count; j++)
                {
                    var val = x_data[j];

                    if (ConversionHelper.StringRepresentsFloat(val) == false) {
                        throw new Exception("Could not convert value '" + val + "' to float in column '" +
                                            xcol + "'!");
                    }

                    x_coords.Add(Convert.ToDouble(val));
                }
            }

            GraphPane myPane = new GraphPane(new RectangleF(0, 0, Convert.ToInt32(parsed["width"]), Convert.ToInt32(parsed["height"])),
                parsed["title"], parsed["xlabel"], parsed["ylabel"]);

            myPane.Legend.Position = LegendPos.BottomCenter;
            myPane.Legend.Border.IsVisible = false;

            // Adds a margin of 1% of the data range on each side, so the curves do not touch the
            // axes.
            myPane.XAxis.Scale.MinGrace = 0.01;
            myPane.XAxis.Scale.MaxGrace = 0.01;
            myPane.YAxis.Scale.MinGrace = 0.01;
            myPane.YAxis.Scale.MaxGrace = 0.01;

            double ymin = Convert.ToDouble(parsed["ymin"]);
            double ymax = Convert.ToDouble(parsed["ymax"]);
            // Sets a fixed range only when the two limits differ. For example, ymin=0 and ymax=0,
            // or 5 and 5, keep autoscaling, while 0 and 10 pin the axis.
            if (ymin != ymax)
            {
                myPane.YAxis.Scale.Min = ymin;
                myPane.YAxis.Scale.Max = ymax;
            }

            // Counts the curves added so far. The colour and symbol choices below are derived from
            // this counter.
            int i = 0;
            foreach (int col in cols)
            {
                PointPairList list = new PointPairList(); // x-col, y-col

                // fill coordinates
                List<string> y_data = tsv.GetColumn(col);
                for (int j = 0; j < y_data.Count; j++)
                {
                    var val = y_data[j];

                    if (ConversionHelper.StringRepresentsFloat(val) == false) {
                        throw new Exception("Could not convert value '" + val + "' to float in column '" +
                                            col + "'!");
                    }

                    // Pairs each y value with the x value from the same row index j.
                    list.Add(x_coords[j], Convert.ToDouble(val));
                }

                Color curveColor;
                // Cycles through eight colours, so the ninth curve (i=8) is blue again, like the
                // first.
                switch (i % 8)
                {
                    case 0: curveColor = Color.FromArgb(0, 0, 255); break;
                    case 1: curveColor = Color.FromArgb(255, 0, 0); break;
                    case 2: curveColor = Color.FromArgb(0, 127, 0); break;
                    case 3: curveColor = Color.FromArgb(20, 20, 20); break;
                    case 4: curveColor = Color.FromArgb(255, 120, 0); break;
                    case 5: curveColor = Color.FromArgb(195, 0, 255); break;
                    case 6: curveColor = Color.FromArgb(0,200, 200); break;
                    case 7: curveColor = Color.FromArgb(148,139,61); break;
                    default: curveColor = Color.FromArgb(0, 0, 255); break;
                }

                SymbolType symbol = SymbolType.None;
                // Markers are added only when there are more than eight curves, so curves that
                // share a colour can still be told apart. For example, i=0 gets blue with XCross,
                // while i=8 gets blue with Square (8 % 6 = 2).
                if (cols.Count > 8) {
                    switch (i % 6)
                    {
                    case 0: symbol = SymbolType.XCross; break;
                    case 1: symbol = SymbolType.Diamond; break;
                    case 2: symbol = SymbolType.Square; break;
                    case 3: symbol = SymbolType.Triangle; break;
                    case 4: symbol = SymbolType.Star; break;
                    case 5: symbol = SymbolType.TriangleDown; break;
                    }
                }

                // The legend entry for the curve is that column's header text.
                LineItem myCurve = new LineItem(tsv.Headers[col], list, curveColor, symbol, Convert.ToSingle(parsed["line_width"]));

                myPane.CurveList.Add(myCurve);
                
                i++;
            }

            // AxisChange needs a Graphics context to compute the axis scales, so a throwaway 1x1
            // bitmap supplies one. AxisChange must run after all curves are added and before
            // GetImage, which draws at the pane's width and height.
            using (var bitmap = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(bitmap))
            {
                myPane.AxisChange(g);
                myPane.GetImage().Save(parsed["out"], ImageFormat.Png);
            }
            
        }

        /// <summary>
        /// Entry point. It returns the tool's Exec result as the process exit code.
        /// </summary>
        public static int Main(string[] args)
        {
            var tool = new TSVplot();
            return tool.Exec(args);
        }
    }
}
