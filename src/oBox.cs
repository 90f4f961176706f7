/*
 * Builds and lays out one node of an editable math-formula tree as a WPF StackPanel. The type
 * passed in decides which slot panels (iBox parts), which mark text and which drawn strokes are
 * created, and in what order they are added. Setting mType rebuilds every part through
 * oBoxInitialize, so gstType and brackets must already be in place; the constructor assigns them
 * in that order. During layout, MeasureOverrideBody sizes the children itself and then reshapes
 * the fraction line, radical, bracket or overline to fit the measured size. Clone, RemoveThis,
 * GetTop and GetEnd use GetAllChildren's depth-first walk and the indexAmongObox ranks set at
 * build time to copy boxes, move focus and find the first or last slot.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace SikiRaku
{
    /// <summary>
    /// A StackPanel whose children are the parts of one formula construct. Which parts are present
    /// is set by oBoxInitialize, the mtr setter and FuncAddSup.
    /// </summary>
    public class oBox : StackPanel
    {
        /// <summary>
        /// This field is stored only after oBoxInitialize has run, so during the build the mType
        /// getter still returns the previous type. The build reads its parameter instead.
        /// </summary>
        mType _mType = mType.Unset;
        /// <summary>
        /// A single Canvas that hosts the strokes for the types that draw them. It is added as a
        /// panel child so the strokes draw from its origin. MeasureOverrideBody skips it, so stroke
        /// extents never feed back into the measured size.
        /// </summary>
        Canvas cv = new Canvas();
        bool _IsSelected;

        /// <summary>
        /// The view model handed to every SimpleFormula this box creates and read by GetTop for its
        /// gestureType. Clone passes the same instance to the copy.
        /// </summary>
        MainWindow_vm _vm;

        /// <summary>
        /// opt is used only when its runtime type is exactly BracketOption; any other object is
        /// ignored. brackets and gstType are assigned before mType because assigning mType runs
        /// oBoxInitialize. Its Fenced branch needs brackets and its Frac branch reads gstType.
        /// </summary>
        public oBox(MainWindow_vm vm, mType t, string gt, object opt = null)
        {
            _vm = vm;
            // Horizontal is the starting layout. The Frac, Table, Over and Compliment builds
            // switch it to vertical.
            this.Orientation = Orientation.Horizontal;

            if (opt != null && opt.GetType() == typeof(BracketOption))
            {
                this.brackets = (BracketOption)opt;
            }

            gstType = gt;
            this.mType = t;
        }

        public mType mType
        {
            get { return _mType; }
            // A rebuild creates every part anew and clears the panel. Giving a filled box a
            // different type therefore leaves it with empty slots.
            set
            {
                // The first set builds the parts even for Unset, the value the field starts with.
                if (_mType != value || baseFormula == null)
                {
                    oBoxInitialize(value);
                }
                _mType = value;
            }
        }

        public SubType subType { get; set; }

        /// <summary>
        /// Selection is shown only through the panel Background: Aqua when true, null when false.
        /// Clone copies the flag, so a copy of a selected box also shows as selected.
        /// </summary>
        public bool IsSelected
        {
            get { return _IsSelected; }
            set
            {
                _IsSelected = value;
                if (_IsSelected) this.Background = Brushes.Aqua;
                else this.Background = null;
            }
        }

        /// <summary>
        /// Cells added as direct children by the mtr setter rather than by oBoxInitialize.
        /// </summary>
        iBox[] _mtr;

        public iBox[] mtr
        {
            get { return _mtr; }
            // Assigning null stores null and leaves the current children in place. Any other array
            // replaces all children, including parts added by oBoxInitialize, with its non-null
            // items. Those items are ranked consecutively among the kept items: for [a, null, b],
            // a gets indexAmongObox 0 and b gets 1.
            set
            {
                _mtr = value;
                if (_mtr == null) return;

                this.Children.Clear();
                int index = 0;
                foreach (iBox item in _mtr)
                {
                    if (item == null) continue;
                    item.indexAmongObox = index++;
                    this.Children.Add(item);
                }
            }
        }

        string _summry;

        /// <summary>
        /// Recomputed on every read as the mark's Text followed by its Tag. String concatenation
        /// turns a null Tag into nothing and any other Tag into its ToString text; Text "sin" with
        /// Tag 2 gives "sin2". _summry only keeps the last result.
        /// </summary>
        public string Summary
        {
            get
            {
                _summry = this.mark.Text + this.mark.Tag;

                return _summry;
            }
        }

        public bool IsEmpty
        {
            get
            {
                // Reflection picks every public instance property declared on oBox whose type name
                // is exactly iBox: the thirteen slots from baseFormula to cell_Right. mtr, typed
                // iBox[], is not matched. After a build every slot exists, including ones never
                // placed in the layout, so each is checked. Only a slot's direct children are
                // examined; any SimpleFormula with text makes the result false, and child types
                // other than SimpleFormula and oBox are ignored.
                var ps = typeof(oBox).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                foreach (var item in ps)
                {
                    if (item.PropertyType.Name == "iBox")
                    {
                        foreach (FrameworkElement child in ((iBox)item.GetValue(this)).Children)
                        {
                            if (child.GetType() == typeof(SimpleFormula))
                            {
                                if (((SimpleFormula)child).Text.Length > 0) return false;
                                else continue;
                            }
                            else if (child.GetType() == typeof(oBox))
                            {
                                // A nested oBox that holds text makes the whole box non-empty;
                                // an empty one lets the check go on.
                                if (!((oBox)child).IsEmpty) return false;
                            }
                        }
                    }
                }
                // Reached when no slot held text. This is also the result for a box whose slots
                // have no children at all.
                return true;
            }
        }

        /// <summary>
        /// Falls back to joining each inline's text only when mark.Text is the empty string and
        /// inlines exist. Each inline is cast to Run, so the mark is expected to hold only runs;
        /// Clone's inline copy makes the same assumption.
        /// </summary>
        public string mark_Text
        {
            get
            {
                string m = this.mark.Text;
                if (m == "" && this.mark.Inlines != null && this.mark.Inlines.Count > 0)
                {
                    foreach (Inline il in this.mark.Inlines)
                    {
                        m += ((Run)il).Text;
                    }
                }
                return m;
            }
        }

        /// <summary>
        /// True only when the whole mark text is exactly sin, cos or tan, case-sensitive. "Sin" or
        /// "sinh" give false.
        /// </summary>
        public bool isSinCosTan
        {
            get
            {
                var m = mark_Text;

                if (m == "sin" || m == "cos" || m == "tan") return true;
                else return false;
            }
        }

        /// <summary>
        /// Every slot is replaced with a new, empty instance on each oBoxInitialize call, so
        /// references held elsewhere to an older slot no longer belong to this box. Which slots
        /// join the visual tree, and with what indexAmongObox, depends on the type.
        /// </summary>
        public iBox baseFormula { get; set; }
        public iBox numerator { get; set; }
        public iBox denominator { get; set; }
        public iBox sup { get; set; }
        public iBox sub { get; set; }
        public iBox over { get; set; }
        public iBox under { get; set; }
        public iBox root { get; set; }
        public iBox cell_Center { get; set; }
        public iBox cell_Top { get; set; }
        public iBox cell_Bottom { get; set; }
        public iBox cell_Left { get; set; }
        public iBox cell_Right { get; set; }

        /// <summary>
        /// Symbol shown before the slots for Func, Sub_Log, Under, UnderOver and SubSup_Integral.
        /// For other types it exists but is not added.
        /// </summary>
        public TextBlock mark { get; set; }
        /// <summary>
        /// The strokes are recreated on each build, and MeasureOverrideBody rewrites their geometry
        /// to the measured size.
        /// </summary>
        public Line fractionLine { get; set; }
        public Polyline rootLine { get; set; }
        public Polyline overLine { get; set; }
        public Polyline bracket_open { get; set; }
        public Polyline bracket_close { get; set; }
        /// <summary>
        /// Must be non-null for a Fenced box to get its strokes and slot. Its open and close
        /// strings choose the bracket shapes drawn during measure.
        /// </summary>
        public BracketOption brackets { get; set; }

        /// <summary>
        /// Compared with NF in the Frac build to rank numerator and denominator, and with DF in
        /// GetAllChildren to reverse their walk order.
        /// </summary>
        public string gstType { get; set; }

        /// <summary>
        /// Clears the children, creates fresh slots, strokes and mark, then adds only what the type
        /// needs. Each branch gives its slots an indexAmongObox rank used for navigation. The rank
        /// need not follow child order: Sub_Log adds mark, sub, baseFormula but ranks sub 0 and
        /// baseFormula 1. Branches that set no orientation keep what the panel had. A Fenced type
        /// without brackets, and any type not listed below, gets no parts.
        /// </summary>
        public void oBoxInitialize(mType t)
        {
            this.Children.Clear();

            numerator = new iBox();
            fractionLine = new Line();
            denominator = new iBox();

            rootLine = new Polyline();
            overLine = new Polyline();

            baseFormula = new iBox();
            sup = new iBox();
            sub = new iBox();
            over = new iBox();
            under = new iBox();
            root = new iBox();
            cell_Center = new iBox();
            cell_Top = new iBox();
            cell_Bottom = new iBox();
            cell_Left = new iBox();
            cell_Right = new iBox();

            mark = new TextBlock();

            bracket_open = new Polyline();
            bracket_close = new Polyline();

            // Unset and Line share the plain layout: one slot with zero margin and rank 0.
            if (t == mType.Unset || t == mType.Line)
            {
                this.baseFormula.Margin = new Thickness(0, 0, 0, 0);
                this.Children.Add(this.baseFormula);
                this.baseFormula.indexAmongObox = 0;
            }
            else if (t == mType.Func)
            {
                FontFamily targetFontFamily = new FontFamily("Cambria Math");
                this.mark.FontFamily = targetFontFamily;
                this.mark.FontSize = 26;

                this.mark.Margin = new Thickness(2, 0, 2, 0);
                this.mark.HorizontalAlignment = HorizontalAlignment.Center;
                this.mark.VerticalAlignment = VerticalAlignment.Center;
                this.mark.Foreground = CommonSettings.ForeColorBrush;
                this.mark.Background = Brushes.Transparent;
                this.mark.Effect = CommonSettings.CommonSadow;
                this.Children.Add(this.mark);

                this.baseFormula.Margin = new Thickness(0, 0, 0, 0);
                this.Children.Add(this.baseFormula);
                this.baseFormula.indexAmongObox = 0;
            }
            else if (t == mType.Fenced && this.brackets != null)
            {
                this.bracket_open.StrokeThickness = 1;
                this.bracket_open.Stroke = CommonSettings.ForeColorBrush;
                this.bracket_open.FillRule = FillRule.EvenOdd;
                this.bracket_open.Effect = CommonSettings.CommonSadow;

                this.bracket_close.StrokeThickness = 1;
                this.bracket_close.Stroke = CommonSettings.ForeColorBrush;
                this.bracket_close.FillRule = FillRule.EvenOdd;
                this.bracket_close.Effect = CommonSettings.CommonSadow;
                if (this.brackets != null)
                {
                    PointCollection psc = new PointCollection();
                    psc.Add(new Point(1, 0));
                    psc.Add(new Point(1, 21));
                    this.bracket_open.Points = psc;
                    this.cv.Children.Add(this.bracket_open);

                    this.bracket_close.Points = psc.Clone();
                    this.cv.Children.Add(this.bracket_close);

                    this.Children.Add(this.cv);
                }
                this.baseFormula.indexAmongObox = 0;
                this.baseFormula.Margin = new Thickness(8, 0, 4, 0);
                this.Children.Add(this.baseFormula);
            }
            else if (t == mType.Table)
            {
                this.Orientation = Orientation.Vertical;
            }
            else if (t == mType.Frac)
            {
                this.Orientation = Orientation.Vertical;
                this.Children.Add(this.numerator);
                this.fractionLine.X2 = 50;
                this.fractionLine.Stroke = CommonSettings.ForeColorBrush;
                this.fractionLine.StrokeThickness = 1;
                this.fractionLine.Margin = new Thickness(0, 0, 0, 1);
                this.fractionLine.Effect = CommonSettings.CommonSadow;
                this.cv.Children.Add(this.fractionLine);
                this.Children.Add(this.cv);
                this.Children.Add(this.denominator);

                this.numerator.Orientation = Orientation.Horizontal;
                this.numerator.HorizontalAlignment = HorizontalAlignment.Center;
                this.denominator.Orientation = Orientation.Horizontal;
                this.denominator.HorizontalAlignment = HorizontalAlignment.Center;

                // With gstType NF the numerator gets rank 0. For any other value, null included,
                // the denominator does, and GetTop returns it unless the view model's gestureType
                // is NF.
                if (this.gstType == "NF")
                {
                    this.numerator.indexAmongObox = 0;
                    this.denominator.indexAmongObox = 1;
                }
                else
                {
                    this.numerator.indexAmongObox = 1;
                    this.denominator.indexAmongObox = 0;
                }
            }
            else if (t == mType.Sqrt)
            {
                this.Orientation = Orientation.Horizontal;
                this.rootLine.StrokeThickness = 1;
                this.rootLine.Stroke = CommonSettings.ForeColorBrush;
                this.rootLine.FillRule = FillRule.EvenOdd;
                this.rootLine.Effect = CommonSettings.CommonSadow;

                PointCollection ps = new PointCollection();
                ps.Add(new Point(1, 20));
                ps.Add(new Point(3, 18));
                ps.Add(new Point(6, 21));
                ps.Add(new Point(10, 1));
                ps.Add(new Point(50, 1));
                this.rootLine.Points = ps;
                this.cv.Children.Add(this.rootLine);

                this.Children.Add(this.cv);

                this.baseFormula.Margin = new Thickness(12, 2, 0, 2);
                this.Children.Add(this.baseFormula);
                this.baseFormula.indexAmongObox = 0;
            }
            else if (t == mType.Root)
            {
                this.root.Margin = new Thickness(0, -16, -12, 0);
                this.root.RenderTransform = new MatrixTransform(0.6, 0, 0, 0.6, 0, 6);
                this.Children.Add(this.root);

                this.Orientation = Orientation.Horizontal;
                this.rootLine.StrokeThickness = 1;
                this.rootLine.Stroke = CommonSettings.ForeColorBrush;
                this.rootLine.FillRule = FillRule.EvenOdd;
                this.rootLine.Effect = CommonSettings.CommonSadow;

                PointCollection ps = new PointCollection();
                ps.Add(new Point(1, 20));
                ps.Add(new Point(3, 18));
                ps.Add(new Point(6, 21));
                ps.Add(new Point(10, 1));
                ps.Add(new Point(50, 1));
                this.rootLine.Points = ps;
                this.cv.Children.Add(this.rootLine);

                this.Children.Add(this.cv);

                this.baseFormula.Margin = new Thickness(12, 2, 3, 2);
                this.Children.Add(this.baseFormula);
                this.baseFormula.indexAmongObox = 0;
            }
            else if (t == mType.Sup)
            {
                this.baseFormula.Margin = new Thickness(0, 0, -4, 0);
                this.Children.Add(this.baseFormula);
                this.baseFormula.indexAmongObox = 0;
                this.sup.Margin = new Thickness(0, -16, 2, 0);
                this.sup.RenderTransform = new MatrixTransform(0.62, 0, 0, 0.62, 0, 6);
                this.Children.Add(this.sup);
                this.sup.indexAmongObox = 1;
            }
            else if (t == mType.Sub)
            {
                this.baseFormula.Margin = new Thickness(0, 0, -4, 0);
                this.Children.Add(this.baseFormula);
                this.baseFormula.indexAmongObox = 0;
                this.sub.Margin = new Thickness(0, -16, 2, 0);
                this.sub.RenderTransform = new MatrixTransform(0.62, 0, 0, 0.62, 0, 20);
                this.Children.Add(this.sub);
                this.sub.indexAmongObox = 1;
            }
            else if (t == mType.Sub_Log)
            {
                FontFamily targetFontFamily = new FontFamily("Cambria Math");
                this.mark.FontFamily = targetFontFamily;
                this.mark.FontSize = 26;
                this.mark.Margin = new Thickness(2, 0, 0, 0);
                this.mark.HorizontalAlignment = HorizontalAlignment.Center;
                this.mark.VerticalAlignment = VerticalAlignment.Center;
                this.mark.Foreground = CommonSettings.ForeColorBrush;
                this.mark.Background = Brushes.Transparent;
                this.mark.Effect = CommonSettings.CommonSadow;
                this.Children.Add(this.mark);

                this.sub.Margin = new Thickness(-1, 0, 0, -12);
                this.sub.RenderTransform = new MatrixTransform(0.6, 0, 0, 0.6, 0, 6);
                this.Children.Add(this.sub);
                this.sub.indexAmongObox = 0;

                this.baseFormula.Margin = new Thickness(-12, 0, 6, 0);
                this.Children.Add(this.baseFormula);
                this.baseFormula.indexAmongObox = 1;
            }
            else if (t == mType.Over)
            {
                this.Orientation = Orientation.Vertical;
                this.over.Margin = new Thickness(0, 0, 0, 0);
                this.over.RenderTransform = new MatrixTransform(0.6, 0, 0, 0.6, 4, 6);
                this.Children.Add(this.over);
                this.over.indexAmongObox = 1;

                this.baseFormula.Margin = new Thickness(0, -15, 0, 0);
                this.Children.Add(this.baseFormula);
                this.baseFormula.indexAmongObox = 0;
            }
            else if (t == mType.Under)
            {
                FontFamily targetFontFamily = new FontFamily("Cambria Math");
                this.mark.FontFamily = targetFontFamily;
                this.mark.FontSize = 26;
                this.mark.Margin = new Thickness(2, 0, 6, 0);
                this.mark.HorizontalAlignment = HorizontalAlignment.Center;
                this.mark.VerticalAlignment = VerticalAlignment.Center;
                this.mark.Foreground = CommonSettings.ForeColorBrush;
                this.mark.Background = Brushes.Transparent;
                this.mark.Effect = CommonSettings.CommonSadow;
                this.Children.Add(this.mark);

                this.under.Margin = new Thickness(-60, 0, 0, -40);
                this.under.RenderTransform = new MatrixTransform(0.6, 0, 0, 0.6, 0, 6);
                this.Children.Add(this.under);
                this.under.indexAmongObox = 0;

                this.baseFormula.Margin = new Thickness(0, 0, 0, 0);
                this.Children.Add(this.baseFormula);
                this.baseFormula.indexAmongObox = 1;
            }
            else if (t == mType.UnderOver)
            {
                FontFamily targetFontFamily = new FontFamily("Cambria Math");
                this.mark.FontFamily = targetFontFamily;
                this.mark.FontSize = 32;
                this.mark.Margin = new Thickness(2, 0, 6, 0);
                this.mark.HorizontalAlignment = HorizontalAlignment.Center;
                this.mark.VerticalAlignment = VerticalAlignment.Center;
                this.mark.Foreground = CommonSettings.ForeColorBrush;
                this.mark.Background = Brushes.Transparent;
                this.mark.Effect = CommonSettings.CommonSadow;
                this.Children.Add(this.mark);

                this.under.Margin = new Thickness(-40, 0, 0, -50);
                this.under.RenderTransform = new MatrixTransform(0.6, 0, 0, 0.6, 0, 6);
                this.Children.Add(this.under);
                this.under.indexAmongObox = 0;

                this.over.Margin = new Thickness(-40, -50, 0, 0);
                this.over.RenderTransform = new MatrixTransform(0.6, 0, 0, 0.6, 0, 6);
                this.Children.Add(this.over);
                this.over.indexAmongObox = 1;

                this.baseFormula.Margin = new Thickness(0, 0, 0, 0);
                this.Children.Add(this.baseFormula);
                this.baseFormula.indexAmongObox = 2;
            }
            else if (t == mType.SubSup)
            {
                this.cell_Left.Orientation = Orientation.Horizontal;
                this.cell_Left.indexAmongObox = 0;
                this.Children.Add(this.cell_Left);

                this.baseFormula.Margin = new Thickness(0, 0, 0, 0);
                this.cell_Left.Children.Add(this.baseFormula);
                this.baseFormula.indexAmongObox = 0;

                this.cell_Right.Orientation = Orientation.Vertical;
                this.cell_Right.indexAmongObox = 1;
                this.Children.Add(this.cell_Right);
                this.sup.Margin = new Thickness(0, 0, 2, 0);
                this.sup.RenderTransform = new MatrixTransform(0.6, 0, 0, 0.6, 0, 10);
                this.cell_Right.Children.Add(this.sup);
                this.sup.indexAmongObox = 1;

                this.sub.Margin = new Thickness(0, 0, 2, 2);
                this.sub.RenderTransform = new MatrixTransform(0.6, 0, 0, 0.6, 0, 0);
                this.sub.HorizontalAlignment = HorizontalAlignment.Left;
                this.cell_Right.Children.Add(this.sub);
                this.sub.indexAmongObox = 2;
            }
            else if (t == mType.SubSup_Integral)
            {
                FontFamily targetFontFamily = new FontFamily("Cambria Math");
                this.mark.FontFamily = targetFontFamily;
                this.mark.FontSize = 36;
                this.mark.Margin = new Thickness(2, 0, 2, 0);
                this.mark.HorizontalAlignment = HorizontalAlignment.Center;
                this.mark.VerticalAlignment = VerticalAlignment.Center;
                this.mark.Foreground = CommonSettings.ForeColorBrush;
                this.mark.Background = Brushes.Transparent;
                this.mark.Effect = CommonSettings.CommonSadow;
                this.Children.Add(this.mark);

                this.sub.Margin = new Thickness(-10, 0, 0, -30);
                this.sub.RenderTransform = new MatrixTransform(0.6, 0, 0, 0.6, 0, 6);
                this.Children.Add(this.sub);
                this.sub.indexAmongObox = 0;

                this.sup.Margin = new Thickness(-7, -30, 0, 0);
                this.sup.RenderTransform = new MatrixTransform(0.6, 0, 0, 0.6, 0, 6);
                this.Children.Add(this.sup);
                this.sup.indexAmongObox = 1;

                this.baseFormula.Margin = new Thickness(-2, 0, 6, 0);
                this.Children.Add(this.baseFormula);
                this.baseFormula.indexAmongObox = 2;
            }
            else if (t == mType.Compliment)
            {
                this.Orientation = Orientation.Vertical;
                this.overLine.StrokeThickness = 1;
                this.overLine.Stroke = CommonSettings.ForeColorBrush;
                this.overLine.FillRule = FillRule.EvenOdd;
                this.overLine.Effect = CommonSettings.CommonSadow;

                PointCollection ps = new PointCollection();
                ps.Add(new Point(0, 1));
                ps.Add(new Point(10, 1));
                this.overLine.Points = ps;
                this.cv.Children.Add(this.overLine);

                this.Children.Add(this.cv);
                this.baseFormula.Margin = new Thickness(0, 2, 0, 0);
                this.Children.Add(this.baseFormula);
                this.baseFormula.indexAmongObox = 0;
            }
            else if (t == mType.Multiscripts)
            {
                this.cell_Left.Margin = new Thickness(0, 0, 0, 0);
                this.cell_Left.Orientation = Orientation.Vertical;
                this.cell_Left.indexAmongObox = 0;
                this.Children.Add(this.cell_Left);

                this.sup.Margin = new Thickness(0, 0, 0, 0);
                this.sup.RenderTransform = new MatrixTransform(0.62, 0, 0, 0.62, 0, 10);
                this.cell_Left.Children.Add(this.sup);
                this.sup.indexAmongObox = 0;

                this.sub.Margin = new Thickness(0, 0, 0, 0);
                this.sub.RenderTransform = new MatrixTransform(0.62, 0, 0, 0.62, 0, 0);
                this.cell_Left.Children.Add(this.sub);
                this.sub.indexAmongObox = 1;

                this.cell_Right.Margin = new Thickness(0, 0, 0, 0);
                this.cell_Right.Orientation = Orientation.Vertical;
                this.cell_Right.indexAmongObox = 1;
                this.Children.Add(this.cell_Right);
                this.baseFormula.Margin = new Thickness(-10, 0, 0, 0);
                this.baseFormula.RenderTransform = new MatrixTransform(1, 0, 0, 1, 0, 0);
                this.cell_Right.Children.Add(this.baseFormula);
                this.baseFormula.indexAmongObox = 2;
            }
            // Applied to every type, so each box centers vertically inside a horizontal parent.
            this.VerticalAlignment = VerticalAlignment.Center;
        }

        /// <summary>
        /// Written for a Func box built as mark then baseFormula. Inserting at child index 1 puts
        /// sup between them, ranks sup 0 and moves baseFormula to 1. The Parent check makes a
        /// repeat call do nothing, since WPF rejects adding an element that already has a parent.
        /// </summary>
        public void FuncAddSup()
        {
            if (sup.Parent == null)
            {
                this.sup.Margin = new Thickness(-4, 0, 0, 0);
                this.sup.RenderTransform = new MatrixTransform(0.62, 0, 0, 0.62, 0, 0);
                this.Children.Insert(1, this.sup);
                this.sup.indexAmongObox = 0;

                this.baseFormula.indexAmongObox = 1;
            }
        }

        /// <summary>
        /// Replaces StackPanel's own measuring with MeasureOverrideBody, so render scaling and
        /// negative margins shrink the reported size. Arranging is left to StackPanel.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            return MeasureOverrideBody(this, availableSize);
        }

        /// <summary>
        /// Horizontal: the height is the tallest child span, and the widths add up. Vertical: the
        /// heights add up and the widest child wins, unscaled and ignoring margins. Example,
        /// horizontal: baseFormula 40×30 with right margin -4 adds width 36 and spans 30; sup 30×20
        /// at scale 0.62 adds 18.6 and spans 28.4. The result is 54.6×30. The strokes for the
        /// current type are then fitted to the result.
        /// </summary>
        public Size MeasureOverrideBody(UIElement uie, Size availableSize)
        {
            Size dSize;
            dSize = new Size();

            double maxHeight = 0;
            double maxWidth = 0;
            double m_Top = 0;
            double m_Bottom = 0;
            
            foreach (UIElement child in LogicalTreeHelper.GetChildren(uie))
            {
                // Skipping the strokes keeps their old extent from feeding the size they are about
                // to be fitted to. Only cv is a direct child; the lines live inside it.
                if (child == this.fractionLine || child == this.rootLine || child == this.cv) continue;

                child.Measure(availableSize);
                Size cSize = child.DesiredSize;
                double cHeight = cSize.Height;
                double cWidth = cSize.Width;
                // A child reporting zero width or height is measured again by walking its own
                // logical children with this method. That walk uses this box's Orientation, not
                // the child's, and also reruns the stroke fitting below.
                if (cHeight == 0 || cWidth == 0) // yet not measured
                {
                    cSize = MeasureOverrideBody(child, availableSize);
                    cHeight = cSize.Height;
                    cWidth = cSize.Width;
                }

                // WPF layout ignores RenderTransform, so the scale is applied here by hand. For
                // the parts built above M11 is 0.6 or 0.62, and it is 1 when no transform was set.
                double renderRatio = child.RenderTransform.Value.M11; //only uniform scale transform

                if (this.Orientation == Orientation.Horizontal)
                {
                    // The top margin marks where the span starts, and the bottom margin is
                    // subtracted from the scaled height. Negative margins therefore lengthen the
                    // span: a sup with top -16 and scaled height 12.4 spans 28.4.
                    double ct = ((FrameworkElement)child).Margin.Top;
                    double cb = ((FrameworkElement)child).Margin.Bottom;
                    double tTop = ct;
                    double tBottom = cHeight * renderRatio - cb;
                    if (m_Top > tTop) m_Top = tTop;
                    if (m_Bottom < tBottom) m_Bottom = tBottom;

                    double far = tBottom - tTop;
                    if (maxHeight < far)
                    {
                        maxHeight = far;
                    }
                    // Positive side margins are dropped and negative ones kept, so overlaps pull
                    // neighbors together while spacing adds no width. The result is clamped at 0:
                    // width 40 at scale 0.6 with a left margin of -60 gives -36, counted as 0.
                    double t1 = ((FrameworkElement)child).Margin.Left;
                    double t2 = ((FrameworkElement)child).Margin.Right;
                    if (t1 > 0) t1 = 0;
                    if (t2 > 0) t2 = 0;
                    double far1 = cWidth * renderRatio + t1 + t2;
                    if (far1 < 0) far1 = 0;
                    maxWidth += far1; 
                }
                else
                {
                    maxHeight += cHeight;
                    if (maxWidth < cWidth)
                    {
                        maxWidth = cWidth;
                    }
                }
            }

            // An empty panel reports width 1, never 0.
            if (maxWidth == 0) maxWidth = 1;

            dSize.Width = maxWidth;
            dSize.Height = maxHeight;

            // Bracket shapes are redrawn to the measured height. Open strokes stay between x 1 and
            // 6. Example: "(" with height 40 passes through (6,1), (2,10), (1,20), (2,30), (6,39).
            // An open string other than |, (, { or [ keeps the earlier points.
            if (this.mType == mType.Fenced && this.brackets != null)
            {
                if (this.brackets != null && this.brackets.open == "|")
                {
                    PointCollection psc = new PointCollection();
                    psc.Add(new Point(1, maxHeight - 1));
                    psc.Add(new Point(1, 1));
                    this.bracket_open.Points = psc;
                }
                else if (this.brackets.open == "(")
                {
                    PointCollection psc = new PointCollection();
                    psc.Add(new Point(6, 1));
                    psc.Add(new Point(2, maxHeight / 4));
                    psc.Add(new Point(1, maxHeight / 2));
                    psc.Add(new Point(2, maxHeight * 3 / 4));
                    psc.Add(new Point(6, maxHeight - 1));
                    this.bracket_open.Points = psc;
                }
                else if (this.brackets.open == "{")
                {
                    PointCollection psc = new PointCollection();
                    psc.Add(new Point(6, 1));
                    psc.Add(new Point(2, maxHeight / 9));
                    psc.Add(new Point(4, maxHeight * 4 / 10));
                    psc.Add(new Point(1, maxHeight / 2));
                    psc.Add(new Point(4, maxHeight * 6 / 10));
                    psc.Add(new Point(2, maxHeight * 8 / 9));
                    psc.Add(new Point(6, maxHeight - 1));
                    this.bracket_open.Points = psc;
                }
                else if (this.brackets.open == "[")
                {
                    PointCollection psc = new PointCollection();
                    psc.Add(new Point(5, 1));
                    psc.Add(new Point(1, 1));
                    psc.Add(new Point(1, maxHeight - 1));
                    psc.Add(new Point(5, maxHeight - 1));
                    this.bracket_open.Points = psc;
                }

                // Close strokes mirror the open ones from the right edge: with width 60 and height
                // 40, ")" goes from (54,1) through (59,20) to (54,39). An empty close string
                // collapses the stroke. Any other unmatched string keeps the earlier points.
                if (this.brackets.close == "|")
                {
                    PointCollection psc = new PointCollection();
                    psc.Add(new Point(maxWidth - 1, maxHeight - 1));
                    psc.Add(new Point(maxWidth - 1, 1));
                    this.bracket_close.Points = psc;
                }
                else if (this.brackets.close == ")")
                {
                    PointCollection psc = new PointCollection();
                    psc.Add(new Point(maxWidth - 6, 1));
                    psc.Add(new Point(maxWidth - 2, maxHeight / 4));
                    psc.Add(new Point(maxWidth - 1, maxHeight / 2));
                    psc.Add(new Point(maxWidth - 2, maxHeight * 3 / 4));
                    psc.Add(new Point(maxWidth - 6, maxHeight - 1));
                    this.bracket_close.Points = psc;
                }
                else if (this.brackets.close == "}")
                {
                    PointCollection psc = new PointCollection();
                    psc.Add(new Point(maxWidth - 6, 1));
                    psc.Add(new Point(maxWidth - 2, maxHeight / 9));
                    psc.Add(new Point(maxWidth - 4, maxHeight * 4 / 10));
                    psc.Add(new Point(maxWidth - 1, maxHeight / 2));
                    psc.Add(new Point(maxWidth - 4, maxHeight * 6 / 10));
                    psc.Add(new Point(maxWidth - 2, maxHeight * 8 / 9));
                    psc.Add(new Point(maxWidth - 6, maxHeight - 1));
                    this.bracket_close.Points = psc;
                }
                else if (this.brackets.close == "]")
                {
                    PointCollection psc = new PointCollection();
                    psc.Add(new Point(maxWidth - 6, 1));
                    psc.Add(new Point(maxWidth - 1, 1));
                    psc.Add(new Point(maxWidth - 1, maxHeight - 1));
                    psc.Add(new Point(maxWidth - 6, maxHeight - 1));
                    this.bracket_close.Points = psc;
                }
                else if (this.brackets.close == "")
                {
                    this.bracket_close.Visibility = Visibility.Collapsed;
                }
            }
            else if (this.mType == mType.Frac)
            {
                this.fractionLine.X2 = maxWidth;
            }
            else if (this.mType == mType.Sqrt)
            {
                PointCollection psc = new PointCollection();
                psc.Add(new Point(1, maxHeight - 8));
                psc.Add(new Point(3, maxHeight - 10));
                psc.Add(new Point(6, maxHeight - 7));
                psc.Add(new Point(10, 1));
                psc.Add(new Point((maxWidth), 1));
                this.rootLine.Points = psc;
            }
            else if (this.mType == mType.Root)
            {
                PointCollection psc = new PointCollection();
                psc.Add(new Point(1, maxHeight - 8));
                psc.Add(new Point(3, maxHeight - 10));
                psc.Add(new Point(6, maxHeight - 7));
                psc.Add(new Point(10, 1));
                psc.Add(new Point((maxWidth), 1));
                this.rootLine.Points = psc;
            }
            else if (this.mType == mType.Compliment)
            {
                PointCollection psc = new PointCollection();
                psc.Add(new Point(0, 1));
                psc.Add(new Point(maxWidth, 1));
                this.overLine.Points = psc;
            }

            return dSize;
        }

        /// <summary>
        /// Builds a new box of the same type and gstType through the constructor, passing brackets
        /// only for a Fenced box that has them. It then copies selection, subType, the mark and the
        /// slot contents. Slot children are copied with their own Clone, keeping only exact oBox
        /// and SimpleFormula types. The slots copied are baseFormula, numerator, denominator, sup,
        /// sub, over, under and root. cell_ containers are not copied themselves, but the slots
        /// nested in them are.
        /// </summary>
        public oBox Clone()
        {
            oBox no;
            if (this.mType == mType.Fenced && this.brackets != null)
            {
                no = new oBox(_vm, this.mType, this.gstType,this.brackets);
            }
            else
            {
                no = new oBox(_vm, this.mType, this.gstType);                
            }
            no.IsSelected = this.IsSelected;
            no.subType = this.subType;
            no.mark.Tag = this.mark.Tag;
            // Each inline is rebuilt as a new Run with the same text, baseline alignment and font
            // size. An inline can belong to only one text element, so the originals cannot be
            // moved. A mark without inlines copies only Text.
            if (this.mark.Inlines.FirstInline != null)
            {
                Inline[] ins = new Inline[this.mark.Inlines.Count];
                this.mark.Inlines.FirstInline.SiblingInlines.CopyTo(ins, 0);
                foreach (Run r in ins)
                {
                    Run nr = new Run(r.Text);
                    nr.BaselineAlignment = r.BaselineAlignment;
                    nr.FontSize = r.FontSize;
                    no.mark.Inlines.Add(nr);
                }
            }
            else
            {
                no.mark.Text = this.mark.Text;
            }
            // Each cell is cloned and the array is assigned through the setter, which replaces the
            // copy's children with the cloned cells and ranks them again.
            if (this.mtr != null && this.mtr.Length > 0)
            {
                iBox[] nt = new iBox[this.mtr.Length];
                for (int i = 0; i < this.mtr.Length; i++)
                {
                    nt[i] = this.mtr[i].Clone();
                }
                no.mtr = nt;
            }
            if (this.baseFormula.Children.Count > 0)
            {
                foreach (UIElement uie in this.baseFormula.Children)
                {
                    if (uie.GetType() == typeof(oBox))
                    {
                        oBox o = (oBox)uie;
                        no.baseFormula.Children.Add(o.Clone());
                    }
                    else if (uie.GetType() == typeof(SimpleFormula))
                    {
                        SimpleFormula sf = (SimpleFormula)uie;
                        no.baseFormula.Children.Add(sf.Clone());
                    }
                }
            }
            if (this.numerator.Children.Count > 0)
            {
                foreach (UIElement uie in this.numerator.Children)
                {
                    if (uie.GetType() == typeof(oBox))
                    {
                        oBox o = (oBox)uie;
                        no.numerator.Children.Add(o.Clone());
                    }
                    else if (uie.GetType() == typeof(SimpleFormula))
                    {
                        SimpleFormula sf = (SimpleFormula)uie;
                        no.numerator.Children.Add(sf.Clone());
                    }
                }
            }
            if (this.denominator.Children.Count > 0)
            {
                foreach (UIElement uie in this.denominator.Children)
                {
                    if (uie.GetType() == typeof(oBox))
                    {
                        oBox o = (oBox)uie;
                        no.denominator.Children.Add(o.Clone());
                    }
                    else if (uie.GetType() == typeof(SimpleFormula))
                    {
                        SimpleFormula sf = (SimpleFormula)uie;
                        no.denominator.Children.Add(sf.Clone());
                    }
                }
            }
            if (this.sup.Children.Count > 0)
            {
                foreach (UIElement uie in this.sup.Children)
                {
                    if (uie.GetType() == typeof(oBox))
                    {
                        oBox o = (oBox)uie;
                        no.sup.Children.Add(o.Clone());
                    }
                    else if (uie.GetType() == typeof(SimpleFormula))
                    {
                        SimpleFormula sf = (SimpleFormula)uie;
                        no.sup.Children.Add(sf.Clone());
                    }
                }
                // A Func box shows sup only after FuncAddSup. When the original's sup has content
                // and is attached, the copy gets it attached as well, after its contents are
                // filled.
                if (this.mType == mType.Func && this.sup.Parent != null && no.sup.Parent == null) no.FuncAddSup();
            }
            if (this.sub.Children.Count > 0)
            {
                foreach (UIElement uie in this.sub.Children)
                {
                    if (uie.GetType() == typeof(oBox))
                    {
                        oBox o = (oBox)uie;
                        no.sub.Children.Add(o.Clone());
                    }
                    else if (uie.GetType() == typeof(SimpleFormula))
                    {
                        SimpleFormula sf = (SimpleFormula)uie;
                        no.sub.Children.Add(sf.Clone());
                    }
                }
            }
            if (this.over.Children.Count > 0)
            {
                foreach (UIElement uie in this.over.Children)
                {
                    if (uie.GetType() == typeof(oBox))
                    {
                        oBox o = (oBox)uie;
                        no.over.Children.Add(o.Clone());
                    }
                    else if (uie.GetType() == typeof(SimpleFormula))
                    {
                        SimpleFormula sf = (SimpleFormula)uie;
                        no.over.Children.Add(sf.Clone());
                    }
                }
            }
            if (this.under.Children.Count > 0)
            {
                foreach (UIElement uie in this.under.Children)
                {
                    if (uie.GetType() == typeof(oBox))
                    {
                        oBox o = (oBox)uie;
                        no.under.Children.Add(o.Clone());
                    }
                    else if (uie.GetType() == typeof(SimpleFormula))
                    {
                        SimpleFormula sf = (SimpleFormula)uie;
                        no.under.Children.Add(sf.Clone());
                    }
                }
            }
            if (this.root.Children.Count > 0)
            {
                foreach (UIElement uie in this.root.Children)
                {
                    if (uie.GetType() == typeof(oBox))
                    {
                        oBox o = (oBox)uie;
                        no.root.Children.Add(o.Clone());
                    }
                    else if (uie.GetType() == typeof(SimpleFormula))
                    {
                        SimpleFormula sf = (SimpleFormula)uie;
                        no.root.Children.Add(sf.Clone());
                    }
                }
            }
            return no;
        }

        /// <summary>
        /// Walks every descendant in GetAllChildren order and returns the first SimpleFormula whose
        /// IsFocused is true, or null.
        /// </summary>
        private UIElement FocusCheck(UIElement uie)
        {
            ArrayList oList1 = new ArrayList();
            GetAllChildren(uie, oList1);
            foreach (object o in oList1)
            {
                SimpleFormula sf = o as SimpleFormula;
                if (sf != null && sf.IsFocused)
                {
                    return sf;
                }
            }
            return null;
        }

        /// <summary>
        /// Detaches this box from its parent slot. Nothing happens when there is no parent or the
        /// parent's type name is not iBox. A Table box whose slot's owner is a Fenced box removes
        /// that Fenced box instead, by the same method; a Table box anywhere else stays. Any other
        /// box is removed, and its old position is passed on for focus handling.
        /// </summary>
        public void RemoveThis()
        {
            DependencyObject d = this.Parent;
            if (d == null) return;
            // The focused field must be looked up now, while it is still in this box's tree.
            UIElement fe = this.FocusCheck(this);

            int oldIndex = -1;
            // refer ancestor of type [iBox];
            if (d.GetType().Name == "iBox") // it is 'iBox'
            {
                iBox i = (iBox)d;
                if (this.mType == mType.Table) // this is tableCell
                {
                    oBox io = (oBox)i.Parent;
                    if (io.mType == mType.Fenced)
                    {
                        io.RemoveThis();
                        return;
                    }
                }
                else
                {
                    oldIndex = i.Children.IndexOf(this); // old index
                    i.Children.Remove(this);
                    this.InsertSfIfNecessary(i, fe, oldIndex);
                }
            }
        }

        /// <summary>
        /// Keeps the slot editable after a removal. An emptied slot gets a new SimpleFormula that
        /// takes focus. Otherwise focus moves only if a field inside the removed box had it.
        /// </summary>
        private void InsertSfIfNecessary(UIElement p, UIElement fe, int index)
        {
            iBox ibox = p as iBox;
            if (ibox != null)
            {
                if (ibox.Children.Count == 0)
                {
                    var sf = new SimpleFormula(_vm);
                    ibox.Children.Add(sf);
                    sf.Focus();
                }
                else
                {
                    if (fe != null)
                    {
                        try
                        {
                            // PointToScreen throws when the element is no longer connected to a
                            // presentation source. That is how a field detached along with the
                            // removed box is recognised; a field still on screen keeps focus and
                            // nothing else happens.
                            fe.PointToScreen(new Point(0, 0));
                        }
                        catch
                        {
                            UIElementCollection mtc = ibox.Children;

                            // The element before the old index is tried first, then the one now
                            // sitting at the old index. If neither exists, a field is inserted at
                            // the old index.
                            if (0 < index)
                            {
                                // For an old index of 2 only the child now at 1 is tried. If that
                                // child is not a SimpleFormula, focus is left as it was.
                                SimpleFormula sf = mtc[index - 1] as SimpleFormula;
                                if (sf != null)
                                {
                                    sf.Focus();
                                }
                            }
                            else if (index < mtc.Count)
                            {
                                SimpleFormula sf = mtc[index] as SimpleFormula;
                                if (sf != null)
                                {
                                    sf.Focus();
                                }
                            }
                            else
                            {
                                var sf = new SimpleFormula(_vm);
                                ibox.Children.Insert(index, sf);
                                sf.Focus();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the slot ranked first. When the view model's gestureType, not this box's
        /// gstType, is NF, a Frac box returns numerator directly. Otherwise it returns the first
        /// direct child whose type name is iBox and whose rank is 0, or null if there is none.
        /// Nested slots are not searched, so SubSup and Multiscripts yield cell_Left.
        /// </summary>
        public iBox GetTop()
        {
            if (_vm.gestureType == "NF" && this.mType == mType.Frac)
            {
                return numerator;
            }
            foreach (object o in this.Children)
            {
                if (o.GetType().Name == "iBox")
                {
                    iBox iBox = (iBox)o;
                    if (iBox.indexAmongObox == 0)
                    {
                        return iBox;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the slot holding the last SimpleFormula in GetAllChildren order by reversing the
        /// list, and casts that field's parent to iBox. The slot is returned only if its
        /// indexAmongObox is 0 or more, otherwise null. When no field is found, this test is
        /// applied to the fresh iBox created at the start.
        /// </summary>
        public iBox GetEnd()
        {
            iBox cEnd = new iBox();
            ArrayList oList = new ArrayList();
            GetAllChildren(this, oList);
            oList.Reverse();
            foreach (object o in oList)
            {
                if (o.GetType() == typeof(SimpleFormula))
                {
                    cEnd = (iBox)((SimpleFormula)o).Parent;
                    break;
                }
            }
            if (cEnd.indexAmongObox >= 0) return cEnd;
            return null;
        }
        #region recursive methods
        /// <summary>
        /// Depth-first pre-order walk: each logical child is appended, then its descendants, so a
        /// container precedes its contents and the target itself is never listed. A Frac box met
        /// when the calling box's gstType is DF lists only denominator, then numerator, each
        /// followed by its contents, leaving out the canvas and line. Otherwise a fraction yields
        /// numerator, canvas, line, then denominator.
        /// </summary>
        public void GetAllChildren(DependencyObject target, ArrayList oList)
        {
            if (target.GetType() == typeof(oBox))
            {
                oBox ob = (oBox)target;
                if (ob.mType == mType.Frac && this.gstType == "DF")
                {
                    var ib2 = ob.denominator;
                    oList.Add(ib2);
                    GetAllChildren(ib2, oList);
                    var ib1 = ob.numerator;
                    oList.Add(ib1);
                    GetAllChildren(ib1, oList);
                    return;
                }
            }

            foreach (object o in LogicalTreeHelper.GetChildren(target))
            {
                oList.Add(o);
                // Logical children that are not DependencyObjects, such as plain strings, are
                // listed but not descended into.
                if (o is DependencyObject)
                {
                    GetAllChildren((DependencyObject)o, oList);
                }
            }
        }
        #endregion
    }
}
