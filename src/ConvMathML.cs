/*
 * Converts in both directions between MathML and the editor's tree of formula boxes. LoadFunction
 * parses a MathML string and lifts certain single-child mrow wrappers. It then hands the root to
 * BuildFormulaStructuer, which walks the XML recursively and appends oBox and SimpleFormula
 * children to an iBox. ConvToMathMl runs the reverse walk through GetChildFormula, which writes
 * namespaced MathML for each box and splits plain text into one token per character using
 * GetCharType, and then puts the serialized XML on the clipboard. Both directions share one
 * pairing rule: a box with a fixed mark (function, based logarithm, under or under/over mark,
 * integral) is written as the marked element followed by its argument as the next sibling, and the
 * importer redirects those following siblings into the argument.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.IO;

namespace SikiRaku
{
    /// <summary>
    /// Keeps only the view model and the namespace between calls, so its public methods can be
    /// called in any order and on any box tree.
    /// </summary>
    public class ConvMathML
    {
        /// <summary>
        /// Passed to every oBox and SimpleFormula constructor; its gestureType is also read each
        /// time an oBox is created.
        /// </summary>
        private MainWindow_vm _vm;
        /// <summary>
        /// Namespace given, with the prefix mml, to every element created on export, so tags come
        /// out as mml:mrow, mml:mi and so on. The importer compares only LocalName, so prefix and
        /// namespace do not matter on the way in.
        /// </summary>
        private string uri = "http://www.w3.org/1998/Math/MathML";
        public ConvMathML(MainWindow_vm m) { _vm = m; }

        /// <summary>
        /// MathMLを入力数式ボックスに変換
        /// </summary>
        /// <param name="ib"></param>
        /// <param name="p"></param>
        public void BuildFormulaStructuer(iBox ib, XmlElement p)
        {
            /* パーサを起動する */
            XmlNodeList list = p.ChildNodes;
            // When mode is true, the loop walks p's child nodes. When it is false, p is itself a
            // token (mi, mo or mn) and the body runs once on p. This lets callers pass any single
            // child, token or container, such as the numerator of an mfrac.
            bool mode;
            int ct;
            if (p.LocalName == "mi" || p.LocalName == "mo" || p.LocalName == "mn")
            {
                mode = false;
                ct = 1;
            }
            else
            {
                mode = true;
                ct = list.Count;
            }

            // Each pass handles one XML node and, for most kinds, appends one child to ib. Several
            // branches reassign the local ib to a box's baseFormula, so every later sibling in
            // this same loop lands inside that box. The reassignment does not reach the caller,
            // because ib is a by-value parameter.
            for (int j = 0; j < ct; j++)
            {
                XmlElement node;
                if (mode)
                    node = list.Item(j) as XmlElement;
                else
                    node = p;

                // Text, whitespace and comment nodes give null from the as-cast and are skipped.
                // So is any element whose name matches no branch below, such as mprescripts.
                if (node != null)
                {
                    #region *** Row ***
                    // mrow
                    if (node.LocalName == "mrow")
                    {
                        // An mrow adds no box of its own. Its children are flattened into the
                        // current ib, so tokens inside it can merge with a SimpleFormula already
                        // at the end of ib.
                        BuildFormulaStructuer(ib, node);
                    }
                    #endregion

                    #region *** Function ***
                    //mi-mrow-(sin,cos,tan,log)
                    else if (node.LocalName == "mi" ||
                        node.LocalName == "mo" ||
                        node.LocalName == "mn"
                        )
                    {

                        // check function[sin,cos,tan,log]
                        if (node.LocalName == "mi")
                        {
                            // A bare mi naming one of these four functions becomes a Func box. Its
                            // argument is not inside the mi but is whatever follows it in the same
                            // parent.
                            if (node.InnerText == "log" ||
                                node.InnerText == "sin" ||
                                node.InnerText == "cos" ||
                                node.InnerText == "tan"
                                )
                            {
                                // Only an mi whose sole child is its text node qualifies; any
                                // other such mi is skipped without adding text.
                                if (node.ChildNodes.Count != 1)
                                    continue;

                                oBox ob = new oBox(_vm, mType.Func, _vm.gestureType);
                                ib.Children.Add(ob);

                                // Text shows the name and Tag keeps it. GetChildFormula reads Tag
                                // to tell plain functions from the inverse forms, so both must be
                                // set.
                                ob.mark.Text = node.InnerText;
                                ob.mark.Tag = node.InnerText;

                                // From here on, the remaining siblings become the function's
                                // argument. Example: mi sin, mi x, mo + inside one mrow give a
                                // Func box whose baseFormula holds the text x+, rather than sin
                                // with x+ beside it.
                                ib = ob.baseFormula;
                                continue;
                            }
                        }

                        //check simple formula
                        if (ib.Children.Count == 0)
                        {
                            // An empty target starts a new SimpleFormula holding this token's
                            // text.
                            SimpleFormula sf = new SimpleFormula(_vm);
                            sf.Text = node.InnerText;
                            ib.Children.Add(sf);
                        }
                        else
                        {
                            // Consecutive tokens merge into one SimpleFormula, and the exact type
                            // is compared, so only a SimpleFormula at the end of ib absorbs the
                            // text. Example: mn 2, mi x, mo =, mn 4 give one SimpleFormula reading
                            // 2x=4, while a token that follows an oBox starts a new one.
                            object lastChild = ib.Children[ib.Children.Count - 1];
                            if (lastChild.GetType() == typeof(SimpleFormula))
                            {
                                (lastChild as SimpleFormula).Text += node.InnerText;
                            }
                            else
                            {
                                SimpleFormula sf = new SimpleFormula(_vm);
                                sf.Text = node.InnerText;
                                ib.Children.Add(sf);
                            }
                        }
                    }
                    #endregion

                    #region *** Fenced ***
                    else if (node.LocalName == "mfenced")
                    {
                        // Brackets default to round ones when the mfenced has no open or close
                        // attribute. An attribute that is present replaces the default even when
                        // its value is empty. Attributes are matched by full Name, so a prefixed
                        // one is not recognised.
                        BracketOption bt = new BracketOption();
                        bt.open = "(";
                        bt.close = ")";
                        foreach (XmlAttribute a in node.Attributes)
                        {
                            if (a.Name == "open")
                                bt.open = a.Value;
                            else if (a.Name == "close")
                                bt.close = a.Value;
                        }

                        // The mfenced element itself is walked in mode true, so all its children
                        // land in the Fenced box's baseFormula. The export writes them inside one
                        // mrow, which the import flattens again.
                        oBox ob = new oBox(_vm, mType.Fenced, _vm.gestureType, bt);
                        ib.Children.Add(ob);

                        BuildFormulaStructuer(ob.baseFormula, node);
                    }
                    #endregion

                    #region *** mtable ***
                    else if (node.LocalName == "mtable")
                    {
                        // Each child of mtable is expected to be an element, normally an mtr,
                        // because the cast is direct rather than an as-cast. Each row gets a fresh
                        // iBox, built before the Table box exists, and the whole array is handed
                        // over through mtr.
                        int ctmax = node.ChildNodes.Count;
                        iBox[] mtr = new iBox[ctmax];

                        for (int i = 0; i < ctmax; i++)
                        {
                            mtr[i] = new iBox();
                            XmlElement child = (XmlElement)node.ChildNodes[i];
                            // The mtr is walked in mode true, so its mtd children reach the mtd
                            // branch below with the mtr as their parent.
                            BuildFormulaStructuer(mtr[i], child);
                        }

                        oBox ob = new oBox(_vm, mType.Table, _vm.gestureType);
                        ob.mtr = mtr;

                        ib.Children.Add(ob);
                    }
                    #endregion

                    #region *** mtd ***
                    else if (node.LocalName == "mtd")
                    {
                        // A row with a single mtd puts the cell's content straight into the row's
                        // iBox. With several, each cell becomes a Line box marked SubType.Cell.
                        // Example: mtr(mtd a, mtd b) yields a row holding two Cell boxes, one with
                        // a and one with b, which GetChildFormula wraps back in mtd.
                        if (node.ParentNode.ChildNodes.Count == 1)
                        {
                            BuildFormulaStructuer(ib, node);
                        }
                        else
                        {
                            oBox ob = new oBox(_vm, mType.Line, _vm.gestureType);
                            ob.subType = SubType.Cell;
                            ib.Children.Add(ob);
                            BuildFormulaStructuer(ob.baseFormula, node);
                        }
                    }
                    #endregion

                    #region *** mfrac ***
                    else if (node.LocalName == "mfrac")
                    {
                        // The Frac box is added before the child count is checked, so an mfrac
                        // without exactly two children leaves an empty fraction in the row. Child
                        // 0 fills the numerator and child 1 the denominator; each is walked alone,
                        // so a token child goes through mode false.
                        oBox ob = new oBox(_vm, mType.Frac, _vm.gestureType);
                        ib.Children.Add(ob);

                        XmlNodeList list2 = node.ChildNodes;
                        if (list2.Count == 2)
                        {
                            BuildFormulaStructuer(ob.numerator, (XmlElement)list2.Item(0));
                            BuildFormulaStructuer(ob.denominator, (XmlElement)list2.Item(1));
                        }
                    }
                    #endregion

                    #region *** msqrt ***
                    else if (node.LocalName == "msqrt")
                    {
                        // The msqrt is walked in mode true, so all of its children form the
                        // radicand. The box is filled before it is added to ib.
                        oBox ob = new oBox(_vm, mType.Sqrt, _vm.gestureType);

                        BuildFormulaStructuer(ob.baseFormula, node);

                        ib.Children.Add(ob);
                    }
                    #endregion

                    #region *** mroot ***
                    else if (node.LocalName == "mroot")
                    {
                        // Same shape as mfrac: child 0 is the radicand and child 1 the index, and
                        // the box is added to ib even when the count is not two.
                        oBox ob = new oBox(_vm, mType.Root, _vm.gestureType);
                        ib.Children.Add(ob);

                        XmlNodeList list2 = node.ChildNodes;
                        if (list2.Count == 2)
                        {
                            BuildFormulaStructuer(ob.baseFormula, (XmlElement)list2.Item(0));
                            BuildFormulaStructuer(ob.root, (XmlElement)list2.Item(1));
                        }
                    }
                    #endregion

                    #region *** msup ***
                    // 上に付け足し
                    else if (node.LocalName == "msup")
                    {
                        // Child 0 is read before any count check, so the msup is expected to have
                        // at least one child.
                        XmlNodeList list2 = node.ChildNodes;

                        // ファンクション[sin,cos,tan]の場合
                        string name = list2.Item(0).InnerText;
                        // An msup on sin, cos or tan whose exponent text is -1 is read as an
                        // inverse function. InnerText joins all descendant text, so the exported
                        // form msup(mi sin, mrow(mo -, mn 1)) gives exactly -1 and matches here.
                        if (name == "sin" || name == "cos" || name == "tan")
                        {
                            if (list2.Item(1).InnerText == "-1")
                            {
                                // The inverse box is added, and the loop continues whether or not
                                // the msup has two children, so the generic Sup path below is
                                // never reached for this case.
                                oBox ob = new oBox(_vm, mType.Func, _vm.gestureType);
                                ib.Children.Add(ob);
                                if (list2.Count == 2)
                                {
                                    // The name and a raised, smaller -1 are drawn as two runs. Tag
                                    // gets the name plus -1, such as sin-1, which is the key
                                    // GetChildFormula tests to write the msup back. As with plain
                                    // functions, later siblings become the argument.
                                    ob.mark.Inlines.Add(new System.Windows.Documents.Run(name) { FontSize = 26f });
                                    ob.mark.Inlines.Add(new System.Windows.Documents.Run("-1") { BaselineAlignment = BaselineAlignment.Top, FontSize = 16f });
                                    ob.mark.Tag = name + "-1";

                                    ib = ob.baseFormula;
                                }
                                continue;
                            }
                        }

                        // 指数
                        oBox op = new oBox(_vm, mType.Sup, _vm.gestureType);
                        // Any other msup becomes a Sup box, with child 0 as the base and child 1
                        // as the exponent. With a different child count, the box stays empty.
                        ib.Children.Add(op);
                        if (list2.Count == 2)
                        {
                            BuildFormulaStructuer(op.baseFormula, (XmlElement)list2.Item(0));
                            BuildFormulaStructuer(op.sup, (XmlElement)list2.Item(1));
                        }
                    }
                    #endregion

                    #region *** msub ***
                    // 下に付け足し
                    else if (node.LocalName == "msub")
                    {
                        // Only an msub with exactly two children produces anything; otherwise the
                        // element is dropped.
                        XmlNodeList list2 = node.ChildNodes;
                        //base,sub
                        if (list2.Count == 2)
                        {
                            // 底付きの対数の場合
                            if (list2.Item(0).InnerText.IndexOf("log") > -1)
                            {
                                // The test is a substring search on the base's text, so any base
                                // containing log yields a Sub_Log box whose mark is that whole
                                // text. Child 1 fills sub and the following siblings become the
                                // argument, which mirrors the msub plus trailing mrow that
                                // GetChildFormula writes.
                                oBox ob = new oBox(_vm, mType.Sub_Log, _vm.gestureType);
                                ib.Children.Add(ob);
                                ob.mark.Text = list2.Item(0).InnerText;
                                BuildFormulaStructuer(ob.sub, (XmlElement)list2.Item(1));
                                ib = ob.baseFormula;
                            }
                            else
                            {
                                oBox op = new oBox(_vm, mType.Sub, _vm.gestureType);
                                ib.Children.Add(op);
                                BuildFormulaStructuer(op.baseFormula, (XmlElement)list2.Item(0));
                                BuildFormulaStructuer(op.sub, (XmlElement)list2.Item(1));
                                // Later siblings follow this Sub box in the same row; its base is
                                // the msub's first child alone.
                            }
                        }
                    }
                    #endregion

                    #region *** munder ***
                    else if (node.LocalName == "munder")
                    {
                        // Child 0's text becomes the Under box's mark rather than a nested
                        // formula, child 1 fills under, and the following siblings become the
                        // argument. Without exactly two children, the box stays empty and ib is
                        // not redirected.
                        oBox ob = new oBox(_vm, mType.Under, _vm.gestureType);
                        ib.Children.Add(ob);
                        XmlNodeList list2 = node.ChildNodes;
                        if (list2.Count == 2)
                        {
                            ob.mark.Text = list2.Item(0).InnerText;
                            BuildFormulaStructuer(ob.under, (XmlElement)list2.Item(1));
                            ib = ob.baseFormula;
                        }
                    }
                    #endregion

                    #region *** mover ***
                    else if (node.LocalName == "mover")
                    {
                        // The Over box is added first. The arrow case and the general case fill it
                        // the same way, with child 0 as the base and child 1 as over; only an over
                        // text of exactly - takes a different path.
                        oBox ob = new oBox(_vm, mType.Over, _vm.gestureType);
                        ib.Children.Add(ob);
                        XmlNodeList list2 = node.ChildNodes;
                        if (list2.Count == 2)
                        {
                            if (list2.Item(1).InnerText == "→")
                            {
                                BuildFormulaStructuer(ob.baseFormula, (XmlElement)list2.Item(0));
                                BuildFormulaStructuer(ob.over, (XmlElement)list2.Item(1));
                            }
                            else if (list2.Item(1).InnerText == "-")
                            {
                                // For "-", a Compliment box takes the place of the Over box created
                                // above.
                                oBox op = new oBox(_vm, mType.Compliment, _vm.gestureType);
                                // The Compliment box takes only the base, from child 0. Its mark
                                // is fixed to -, and the mover's own - child is not walked.
                                op.mark.Text = "-";
                                BuildFormulaStructuer(op.baseFormula, (XmlElement)list2.Item(0));
                                ib.Children.Remove(ob);
                                ib.Children.Add(op);
                            }
                            else
                            {
                                BuildFormulaStructuer(ob.baseFormula, (XmlElement)list2.Item(0));
                                BuildFormulaStructuer(ob.over, (XmlElement)list2.Item(1));
                            }
                        }
                    }
                    #endregion

                    #region *** munderover ***
                    else if (node.LocalName == "munderover")
                    {
                        // Child 0's text becomes the mark, child 1 the under part and child 2 the
                        // over part, in that order, and following siblings become the argument.
                        // This matches the munderover plus trailing mrow written for an UnderOver
                        // box.
                        oBox ob = new oBox(_vm, mType.UnderOver, _vm.gestureType);
                        ib.Children.Add(ob);
                        XmlNodeList list2 = node.ChildNodes;
                        if (list2.Count == 3)
                        {
                            ob.mark.Text = list2.Item(0).InnerText;
                            BuildFormulaStructuer(ob.under, (XmlElement)list2.Item(1));
                            BuildFormulaStructuer(ob.over, (XmlElement)list2.Item(2));
                            ib = ob.baseFormula;
                        }
                    }
                    #endregion

                    #region *** msubsup ***
                    else if (node.LocalName == "msubsup")
                    {
                        XmlNodeList list2 = node.ChildNodes;
                        // Only a three-child msubsup whose base text is exactly ∫ becomes an
                        // integral box, with the limits in sub and sup and later siblings as the
                        // integrand. Every other msubsup goes to the plain SubSup box, which
                        // expects three children, at indexes 0 to 2.
                        if (list2.Count == 3 && list2.Item(0).InnerText == "∫")
                        {
                            oBox ob = new oBox(_vm, mType.SubSup_Integral, _vm.gestureType);
                            ib.Children.Add(ob);
                            ob.mark.Text = list2.Item(0).InnerText;
                            BuildFormulaStructuer(ob.sub, (XmlElement)list2.Item(1));
                            BuildFormulaStructuer(ob.sup, (XmlElement)list2.Item(2));

                            ib = ob.baseFormula;
                        }
                        else
                        {
                            oBox op = new oBox(_vm, mType.SubSup, _vm.gestureType);
                            ib.Children.Add(op);
                            BuildFormulaStructuer(op.baseFormula, (XmlElement)list2.Item(0));
                            BuildFormulaStructuer(op.sub, (XmlElement)list2.Item(1));
                            BuildFormulaStructuer(op.sup, (XmlElement)list2.Item(2));
                        }
                    }
                    #endregion

                    #region *** mmultiscripts ***
                    else if (node.LocalName == "mmultiscripts")
                    {
                        // Four children are expected, in the order GetChildFormula writes them:
                        // base, mprescripts, sub, sup. Child 1 is skipped, child 2 fills sub and
                        // child 3 fills sup.
                        oBox ob = new oBox(_vm, mType.Multiscripts, _vm.gestureType);
                        ib.Children.Add(ob);

                        XmlNodeList list2 = node.ChildNodes;
                        if (list2.Count == 4)
                        {
                            BuildFormulaStructuer(ob.baseFormula, (XmlElement)list2.Item(0));
                            BuildFormulaStructuer(ob.sup, (XmlElement)list2.Item(3));
                            BuildFormulaStructuer(ob.sub, (XmlElement)list2.Item(2));
                        }
                    }
                    #endregion
                }
            }
        }

        /// <summary>
        /// 入力数式を解析し、クリップボードに格納
        /// </summary>
        /// <param name="ib"></param>
        public void ConvToMathMl(iBox ib)
        {
            // Builds a fresh document on each call: a leading comment node, then a math root in
            // the MathML namespace with prefix mml, into which GetChildFormula writes the whole
            // box tree of ib.
            XmlDocument doc = new XmlDocument();

            // The comment text is fixed and does not depend on the formula.
            XmlComment comment = doc.CreateComment(" Quadratic Formula ");
            doc.AppendChild(comment);

            XmlElement xp = doc.CreateElement("mml", "math", uri);
            doc.AppendChild(xp);

            //式を解析
            GetChildFormula(ib, xp, doc);

            //クリップボードにコピー
            StringWriter sw = new StringWriter();
            // Saving to a StringWriter yields an XML declaration that names UTF-16, the writer's
            // encoding, followed by the comment and the math element.
            doc.Save(sw);
            string a = sw.ToString();
            // The clipboard write is bracketed by two pauses of 10 ms each.
            System.Threading.Thread.Sleep(10);
            try
            {
                // The XML is placed as Unicode text. A COMException from the clipboard is caught
                // and dropped, so the method returns normally even when the copy fails.
                System.Windows.Clipboard.SetData(DataFormats.UnicodeText, a);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
            }
            System.Threading.Thread.Sleep(10);
        }

        /// <summary>
        /// 数式ボックスの親子構造をツリーに変換
        /// </summary>
        /// <param name="ib"></param>
        private void GetChildFormula(iBox ib, XmlNode xP, XmlDocument xDoc)
        {
            // xpparent keeps the element passed in, while xP is reset for each child. A Cell box
            // gets a new mtd under xpparent and writes into it; any other box writes straight into
            // xpparent. Without the reset, boxes after a cell would nest inside that cell's mtd.
            XmlNode xpparent = xP;

            foreach (var c in ib.Children)
            {
                // Only exact oBox instances take this branch. SimpleFormula children go to the
                // text branch at the end, and nested iBox children are skipped.
                if (c.GetType() == typeof(oBox))
                {
                    oBox ob = (oBox)c;

                    // mtd属性があるなら、mtdで囲んでmrowを取得、Child表記するようにする
                    if (ob.subType == SubType.Cell)
                    {
                        XmlElement xCell = xDoc.CreateElement("mml", "mtd", uri);
                        xpparent.AppendChild(xCell);
                        xP = xCell;
                    }
                    else
                    {
                        xP = xpparent;
                    }

                    #region *** Row ***
                    // A Line box adds no element of its own. Its content is written straight into
                    // xP, which for a cell is the mtd just created.
                    if (ob.mType == mType.Line)
                    {
                        GetChildFormula(ob.baseFormula, xP, xDoc);
                    }
                    #endregion

                    #region *** Function ***
                    else if (ob.mType == mType.Func)
                    {
                        // Tag, not the displayed text, selects the inverse form; the import sets
                        // Tag to the name plus -1, such as cos-1.
                        string f = ob.mark.Tag.ToString();
                        if (f == "sin-1" || f == "cos-1" || f == "tan-1")
                        {
                            // Example: tan-1 becomes msup(mi tan, mrow(mo -, mn 1)), the exact
                            // shape whose inner text the msup import compares with -1.
                            string f2 = f.Replace("-1", "");
                            XmlElement xp2 = xDoc.CreateElement("mml", "msup", uri);
                            xP.AppendChild(xp2);

                            XmlElement xp21 = xDoc.CreateElement("mml", "mi", uri);
                            xp21.InnerText = f2;
                            xp2.AppendChild(xp21);

                            XmlElement xp22 = xDoc.CreateElement("mml", "mrow", uri);
                            xp2.AppendChild(xp22);

                            XmlElement xp23 = xDoc.CreateElement("mml", "mo", uri);
                            xp23.InnerText = "-";
                            xp22.AppendChild(xp23);

                            XmlElement xp24 = xDoc.CreateElement("mml", "mn", uri);
                            xp24.InnerText = "1";
                            xp22.AppendChild(xp24);

                            // The argument boxes of an inverse function are written directly after
                            // the msup into the same parent, not wrapped in an mrow. On reimport
                            // they become following siblings, and the msup import routes those back
                            // into the argument.
                            foreach (var column in ob.Children)
                            {
                                if (column.GetType().Name == "iBox")
                                {
                                    iBox cib = (iBox)column;
                                    GetChildFormula(cib, xP, xDoc);
                                }
                            }

                            continue;
                        }
                        
                        // With an empty sup summary, the function is written as mrow(mi name,
                        // mrow(argument)). On import, the outer mrow is flattened, the mi starts a
                        // Func box, and the inner mrow after it lands in the function's argument.
                        if (ob.sup.Summary == "")
                        {
                            XmlElement xp2 = xDoc.CreateElement("mml", "mrow", uri);
                            xP.AppendChild(xp2);

                            XmlElement xp3 = xDoc.CreateElement("mml", "mi", uri);
                            xp3.InnerText = ob.mark_Text;
                            xp2.AppendChild(xp3);

                            XmlElement xp4 = xDoc.CreateElement("mml", "mrow", uri);
                            xp2.AppendChild(xp4);

                            GetChildFormula(ob.baseFormula, xp4, xDoc);
                        }
                        else
                        {
                            // A non-empty sup summary wraps the name in an msup with the summary
                            // as a single mi; for example, a summary of 2 gives msup(mrow(mi sin),
                            // mrow(mi 2)). The argument row follows the msup inside the same inner
                            // mrow.
                            XmlElement xp2 = xDoc.CreateElement("mml", "mrow", uri);
                            xP.AppendChild(xp2);

                            XmlElement xp21 = xDoc.CreateElement("mml", "mrow", uri);
                            xp2.AppendChild(xp21);

                            XmlElement xp211 = xDoc.CreateElement("mml", "msup", uri);
                            xp21.AppendChild(xp211);

                            XmlElement xp2111 = xDoc.CreateElement("mml", "mrow", uri);
                            xp211.AppendChild(xp2111);
                            XmlElement xp21111 = xDoc.CreateElement("mml", "mi", uri);
                            xp21111.InnerText = ob.mark_Text;
                            xp2111.AppendChild(xp21111);

                            XmlElement xp2112 = xDoc.CreateElement("mml", "mrow", uri);
                            xp211.AppendChild(xp2112);
                            XmlElement xp21112 = xDoc.CreateElement("mml", "mi", uri);
                            xp21112.InnerText = ob.sup.Summary;
                            xp2112.AppendChild(xp21112);

                            XmlElement xp212 = xDoc.CreateElement("mml", "mrow", uri);
                            xp21.AppendChild(xp212);

                            GetChildFormula(ob.baseFormula, xp212, xDoc);
                        }
                    }
                    #endregion

                    #region *** Fenced ***
                    else if (ob.mType == mType.Fenced)
                    {
                        // Both attributes are always written, even when they hold the default
                        // parentheses, and the content goes inside one mrow.
                        XmlElement xp = xDoc.CreateElement("mml", "mfenced", uri);
                        xp.SetAttribute("open", ob.brackets.open);
                        xp.SetAttribute("close", ob.brackets.close);
                        xP.AppendChild(xp);

                        XmlElement xp2 = xDoc.CreateElement("mml", "mrow", uri);
                        xp.AppendChild(xp2);

                        GetChildFormula(ob.baseFormula, xp2, xDoc);
                    }
                    #endregion

                    #region *** Table ***
                    else if (ob.mType == mType.Table)
                    {
                        // Each iBox in mtr becomes one mtr element, in array order.
                        XmlElement xp = xDoc.CreateElement("mml", "mtable", uri);
                        xP.AppendChild(xp);

                        foreach (iBox v in ob.mtr)
                        {
                            XmlElement xp2 = xDoc.CreateElement("mml", "mtr", uri);
                            xp.AppendChild(xp2);

                            // flg stays true only when no direct child of the row is a Cell box,
                            // and such a row is wrapped in one mrow. A row with cells is written
                            // straight into mtr, so each Cell box produces its own mtd there.
                            // Example: a row holding Cell a and Cell b gives mtr(mtd a, mtd b).
                            bool flg = true;
                            foreach (var c2 in v.Children)
                            {
                                if (c2.GetType() == typeof(oBox))
                                {
                                    if (((oBox)c2).subType == SubType.Cell)
                                    {
                                        flg = false;
                                        break;
                                    }
                                }
                            }

                            if (flg)
                            {
                                XmlElement xp3 = xDoc.CreateElement("mml", "mrow", uri);
                                xp2.AppendChild(xp3);
                                GetChildFormula(v, xp3, xDoc);
                            }
                            else
                            {
                                GetChildFormula(v, xp2, xDoc);
                            }
                        }
                    }
                    #endregion

                    #region *** Frac ***
                    else if (ob.mType == mType.Frac)
                    {
                        // The numerator and denominator each get their own mrow, which keeps the
                        // mfrac at exactly two children, the count the import requires.
                        XmlElement xp = xDoc.CreateElement("mml", "mfrac", uri);
                        xP.AppendChild(xp);

                        XmlElement xp2 = xDoc.CreateElement("mml", "mrow", uri);
                        xp.AppendChild(xp2);
                        GetChildFormula(ob.numerator, xp2, xDoc);

                        XmlElement xp3 = xDoc.CreateElement("mml", "mrow", uri);
                        xp.AppendChild(xp3);
                        GetChildFormula(ob.denominator, xp3, xDoc);
                    }
                    #endregion

                    #region *** Sqrt ***
                    else if (ob.mType == mType.Sqrt)
                    {
                        // The radicand's tokens go directly inside msqrt without an mrow; the
                        // import walks all of msqrt's children, so any number works.
                        XmlElement xp = xDoc.CreateElement("mml", "msqrt", uri);
                        xP.AppendChild(xp);

                        GetChildFormula(ob.baseFormula, xp, xDoc);
                    }
                    #endregion

                    #region *** Root ***
                    else if (ob.mType == mType.Root)
                    {
                        // The base comes first, then the index, each in an mrow; this is the order
                        // the mroot import reads.
                        XmlElement xp = xDoc.CreateElement("mml", "mroot", uri);
                        xP.AppendChild(xp);

                        XmlElement xp2 = xDoc.CreateElement("mml", "mrow", uri);
                        xp.AppendChild(xp2);
                        GetChildFormula(ob.baseFormula, xp2, xDoc);

                        XmlElement xp3 = xDoc.CreateElement("mml", "mrow", uri);
                        xp.AppendChild(xp3);
                        GetChildFormula(ob.root, xp3, xDoc);
                    }
                    #endregion

                    #region *** Sup ***
                    else if (ob.mType == mType.Sup)
                    {
                        // The output is exactly two children, base then exponent. The import's
                        // inverse-function check reads their text first, so a Sup whose base text
                        // is sin, cos or tan and whose exponent text is -1 comes back as an
                        // inverse function.
                        XmlElement xp = xDoc.CreateElement("mml", "msup", uri);
                        xP.AppendChild(xp);

                        XmlElement xp2 = xDoc.CreateElement("mml", "mrow", uri);
                        xp.AppendChild(xp2);
                        GetChildFormula(ob.baseFormula, xp2, xDoc);

                        XmlElement xp3 = xDoc.CreateElement("mml", "mrow", uri);
                        xp.AppendChild(xp3);
                        GetChildFormula(ob.sup, xp3, xDoc);
                    }
                    #endregion

                    #region *** Sub_Log ***
                    else if (ob.mType == mType.Sub_Log)
                    {
                        // The logarithm name is written as an mi taken from mark_Text, and the sub
                        // as the second child. The argument goes into a separate mrow after the
                        // msub in xP, which is the sibling the msub import redirects into
                        // baseFormula.
                        XmlElement xp = xDoc.CreateElement("mml", "msub", uri);
                        xP.AppendChild(xp);

                        XmlElement xp2 = xDoc.CreateElement("mml", "mrow", uri);
                        xp.AppendChild(xp2);
                        XmlElement xp21 = xDoc.CreateElement("mml", "mi", uri);
                        xp21.InnerText = ob.mark_Text;
                        xp2.AppendChild(xp21);

                        XmlElement xp3 = xDoc.CreateElement("mml", "mrow", uri);
                        xp.AppendChild(xp3);
                        GetChildFormula(ob.sub, xp3, xDoc);

                        XmlElement xp4 = xDoc.CreateElement("mml", "mrow", uri);
                        xP.AppendChild(xp4);
                        GetChildFormula(ob.baseFormula, xp4, xDoc);
                    }
                    #endregion

                    #region *** Sub ***
                    else if (ob.mType == mType.Sub)
                    {
                        // A plain Sub nests its base inside the msub itself, so, unlike Sub_Log,
                        // nothing is written after it.
                        XmlElement xp = xDoc.CreateElement("mml", "msub", uri);
                        xP.AppendChild(xp);

                        XmlElement xp2 = xDoc.CreateElement("mml", "mrow", uri);
                        xp.AppendChild(xp2);
                        GetChildFormula(ob.baseFormula, xp2, xDoc);

                        XmlElement xp3 = xDoc.CreateElement("mml", "mrow", uri);
                        xp.AppendChild(xp3);
                        GetChildFormula(ob.sub, xp3, xDoc);
                    }
                    #endregion

                    #region *** UnderOver ***
                    else if (ob.mType == mType.UnderOver)
                    {
                        // The mark becomes the first child as an mi, followed by the under and
                        // over rows. The argument follows the munderover as a sibling, which
                        // matches the three-child form the import expects.
                        XmlElement xp = xDoc.CreateElement("mml", "munderover", uri);
                        xP.AppendChild(xp);

                        XmlElement xp2 = xDoc.CreateElement("mml", "mrow", uri);
                        xp.AppendChild(xp2);
                        XmlElement xp21 = xDoc.CreateElement("mml", "mi", uri);
                        xp21.InnerText = ob.mark_Text;
                        xp2.AppendChild(xp21);

                        XmlElement xp3 = xDoc.CreateElement("mml", "mrow", uri);
                        xp.AppendChild(xp3);
                        GetChildFormula(ob.under, xp3, xDoc);

                        XmlElement xp4 = xDoc.CreateElement("mml", "mrow", uri);
                        xp.AppendChild(xp4);
                        GetChildFormula(ob.over, xp4, xDoc);

                        XmlElement xp5 = xDoc.CreateElement("mml", "mrow", uri);
                        xP.AppendChild(xp5);
                        GetChildFormula(ob.baseFormula, xp5, xDoc);
                    }
                    #endregion

                    #region *** Under ***
                    else if (ob.mType == mType.Under)
                    {
                        // Two children are written, the mark then under; the argument is written
                        // after the munder, as with UnderOver.
                        XmlElement xp = xDoc.CreateElement("mml", "munder", uri);
                        xP.AppendChild(xp);

                        XmlElement xp2 = xDoc.CreateElement("mml", "mrow", uri);
                        xp.AppendChild(xp2);
                        XmlElement xp21 = xDoc.CreateElement("mml", "mi", uri);
                        xp21.InnerText = ob.mark_Text;
                        xp2.AppendChild(xp21);

                        XmlElement xp3 = xDoc.CreateElement("mml", "mrow", uri);
                        xp.AppendChild(xp3);
                        GetChildFormula(ob.under, xp3, xDoc);

                        XmlElement xp4 = xDoc.CreateElement("mml", "mrow", uri);
                        xP.AppendChild(xp4);
                        GetChildFormula(ob.baseFormula, xp4, xDoc);
                    }
                    #endregion

                    #region *** Over ***
                    else if (ob.mType == mType.Over)
                    {
                        // Unlike Under, the Over box's base goes inside the element. When
                        // mark_Text is non-empty, an extra mrow with the mark comes first, so the
                        // mover then has three children; with an empty mark it has the usual base
                        // and over pair.
                        XmlElement xp = xDoc.CreateElement("mml", "mover", uri);
                        xP.AppendChild(xp);

                        if (ob.mark_Text != "")
                        {
                            XmlElement xp2 = xDoc.CreateElement("mml", "mrow", uri);
                            xp.AppendChild(xp2);
                            XmlElement xp21 = xDoc.CreateElement("mml", "mi", uri);
                            xp21.InnerText = ob.mark_Text;
                            xp2.AppendChild(xp21);
                        }

                        XmlElement xp3 = xDoc.CreateElement("mml", "mrow", uri);
                        xp.AppendChild(xp3);
                        GetChildFormula(ob.baseFormula, xp3, xDoc);

                        XmlElement xp4 = xDoc.CreateElement("mml", "mrow", uri);
                        xp.AppendChild(xp4);
                        GetChildFormula(ob.over, xp4, xDoc);
                    }
                    #endregion

                    #region *** SubSup_Integral ***
                    else if (ob.mType == mType.SubSup_Integral)
                    {
                        // The integral mark, lower limit and upper limit form the three children.
                        // The integrand follows as a separate mrow, which the import attaches to
                        // the integral's baseFormula when the mark text is ∫.
                        XmlElement xp = xDoc.CreateElement("mml", "msubsup", uri);
                        xP.AppendChild(xp);

                        XmlElement xp2 = xDoc.CreateElement("mml", "mrow", uri);
                        xp.AppendChild(xp2);
                        XmlElement xp21 = xDoc.CreateElement("mml", "mi", uri);
                        xp21.InnerText = ob.mark_Text;
                        xp2.AppendChild(xp21);

                        XmlElement xp3 = xDoc.CreateElement("mml", "mrow", uri);
                        xp.AppendChild(xp3);
                        GetChildFormula(ob.sub, xp3, xDoc);

                        XmlElement xp4 = xDoc.CreateElement("mml", "mrow", uri);
                        xp.AppendChild(xp4);
                        GetChildFormula(ob.sup, xp4, xDoc);

                        XmlElement xp5 = xDoc.CreateElement("mml", "mrow", uri);
                        xP.AppendChild(xp5);
                        GetChildFormula(ob.baseFormula, xp5, xDoc);
                    }
                    #endregion

                    #region *** SubSup ***
                    else if (ob.mType == mType.SubSup)
                    {
                        // Base, sub and sup are written in that order, all inside the msubsup.
                        XmlElement xp = xDoc.CreateElement("mml", "msubsup", uri);
                        xP.AppendChild(xp);

                        XmlElement xp2 = xDoc.CreateElement("mml", "mrow", uri);
                        xp.AppendChild(xp2);
                        GetChildFormula(ob.baseFormula, xp2, xDoc);

                        XmlElement xp3 = xDoc.CreateElement("mml", "mrow", uri);
                        xp.AppendChild(xp3);
                        GetChildFormula(ob.sub, xp3, xDoc);

                        XmlElement xp4 = xDoc.CreateElement("mml", "mrow", uri);
                        xp.AppendChild(xp4);
                        GetChildFormula(ob.sup, xp4, xDoc);
                    }
                    #endregion

                    #region *** Compliment ***
                    else if (ob.mType == mType.Compliment)
                    {
                        // The accent attribute is set to true. The base is written inside an mi,
                        // and the mark, such as -, becomes the mo that follows, so the import sees
                        // an over text of - and rebuilds a Compliment box.
                        XmlElement xp = xDoc.CreateElement("mml", "mover", uri);
                        xp.SetAttribute("accent", "true");
                        xP.AppendChild(xp);

                        XmlElement xp2 = xDoc.CreateElement("mml", "mi", uri);
                        xp.AppendChild(xp2);
                        GetChildFormula(ob.baseFormula, xp2, xDoc);

                        XmlElement xp3 = xDoc.CreateElement("mml", "mo", uri);
                        xp3.InnerText = ob.mark_Text;
                        xp.AppendChild(xp3);
                    }
                    #endregion

                    #region *** Multiscripts ***
                    else if (ob.mType == mType.Multiscripts)
                    {
                        // The base goes into an mi, then an empty mprescripts, then the sub and
                        // sup rows, so the import finds sub at position 2 and sup at position 3.
                        XmlElement xp = xDoc.CreateElement("mml", "mmultiscripts", uri);
                        xP.AppendChild(xp);

                        XmlElement xp2 = xDoc.CreateElement("mml", "mi", uri);
                        xp.AppendChild(xp2);
                        GetChildFormula(ob.baseFormula, xp2, xDoc);

                        XmlElement xp3 = xDoc.CreateElement("mml", "mprescripts", uri);
                        xp.AppendChild(xp3);

                        XmlElement xp4 = xDoc.CreateElement("mml", "mrow", uri);
                        xp.AppendChild(xp4);
                        GetChildFormula(ob.sub, xp4, xDoc);

                        XmlElement xp5 = xDoc.CreateElement("mml", "mrow", uri);
                        xp.AppendChild(xp5);
                        GetChildFormula(ob.sup, xp5, xDoc);
                    }
                    #endregion

                }
                else if (c.GetType() != typeof(iBox))
                {
                    // Each character of a SimpleFormula becomes its own token element, and an
                    // empty text writes nothing.
                    if (c.GetType() == typeof(SimpleFormula))
                    {
                        SimpleFormula sf = (SimpleFormula)c;
                        if (sf.Text.Length > 0)
                        {
                            for (int j = 0; j < sf.Text.Length; j++)
                            {
                                char ch = sf.Text[j];
                                // The fullwidth hyphen-minus U+FF0D is written as an ASCII
                                // hyphen-minus, so GetCharType classifies it as an operator.
                                // Example: the text x－1 gives mi x, mo -, mn 1.
                                if (ch == 0xff0d)
                                    ch = '-';
                                // Every character gets one of the three kinds, so none is dropped;
                                // the three branches differ only in the element name.
                                string ty = GetCharType(ch);
                                if (ty == "mi")
                                {
                                    XmlElement node = xDoc.CreateElement("mml", "mi", uri);
                                    node.InnerText = ch.ToString();
                                    xP.AppendChild(node);
                                }
                                else if (ty == "mo")
                                {
                                    XmlElement node = xDoc.CreateElement("mml", "mo", uri);
                                    node.InnerText = ch.ToString();
                                    xP.AppendChild(node);
                                }
                                else if (ty == "mn")
                                {
                                    XmlElement node = xDoc.CreateElement("mml", "mn", uri);
                                    node.InnerText = ch.ToString();
                                    xP.AppendChild(node);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 文字の種類を判定
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        private string GetCharType(char c)
        {
            //number
            foreach (char v in new char[]{'1', '2', '3', '4', '5', '6', '7', '8', '9', '0'})
            {
                // Only the digits 0 to 9 map to mn. A decimal point is not in the list, so it
                // falls through to mi.
                if (c == v)
                    return "mn";
            }
            //OPS
            foreach (char v in new char[] { '+', '-', '*', '/', '×', '÷', '=', '≠','≒','±' })
            {
                // Only the ten listed characters map to mo; brackets, commas and spaces are not
                // listed and become mi. Example: 3×y gives mn 3, mo ×, mi y.
                if (c == v)
                    return "mo";
            }
            //other
            return "mi";
        }

        /// <summary>
        /// Returns false only when the string does not parse as XML; otherwise it fills
        /// ob.baseFormula and returns true. Nothing in ob.baseFormula is cleared first, so the new
        /// content is appended to what it already holds.
        /// </summary>
        public bool LoadFunction(string MathML, oBox ob)
        {
            System.Xml.Linq.XElement xe;
            try
            {
                xe = System.Xml.Linq.XElement.Parse(MathML);
            }
            catch { return false; }

            // Names are built in the root's namespace, so mrow is found whether the input uses the
            // MathML namespace or none.
            var ns = xe.Name.Namespace;
            // The candidates are every mrow with exactly one child node. Reverse collects the
            // whole list before any replacement and visits descendants before their ancestors, so
            // inner rows are handled before the rows that contain them.
            foreach (var row in xe.Descendants(ns + "mrow").Where(e => e.FirstNode != null && e.FirstNode == e.LastNode).Reverse())
            {
                // The single child is copied, and the mrow is replaced by that copy when the child
                // is msub, msup or munder, or when its whole text is log, sin, cos or tan. This
                // lifts such elements to the level of the tokens after them, which the builder
                // needs in order to redirect those tokens into the argument. Example: mrow(mi
                // sin), mi x becomes mi sin, mi x. The single child is expected to be an element
                // because of the cast.
                var f = new System.Xml.Linq.XElement((System.Xml.Linq.XElement)row.FirstNode);
                if (f.Name.LocalName == "msub")
                    row.ReplaceWith(f);
                else if (f.Name.LocalName == "msup")
                    row.ReplaceWith(f);
                else if (f.Name.LocalName == "munder")
                    row.ReplaceWith(f);
                else if (f.Value == "log")
                    row.ReplaceWith(f);
                else if (f.Value == "sin")
                    row.ReplaceWith(f);
                else if (f.Value == "cos")
                    row.ReplaceWith(f);
                else if (f.Value == "tan")
                    row.ReplaceWith(f);
            }


            // The edited tree is serialized and reloaded into an XmlDocument because
            // BuildFormulaStructuer works on System.Xml elements, not on XElement.
            System.IO.StringWriter sw;
            using (sw = new System.IO.StringWriter()) xe.Save(sw);
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            using (System.IO.StringReader sr = new System.IO.StringReader(sw.ToString()))
                doc.Load(sr);

            System.Xml.XmlElement xElement = doc.DocumentElement;
            // The math root is passed as p, so mode true walks all of its children into
            // ob.baseFormula.
            BuildFormulaStructuer(ob.baseFormula, xElement);
            return true;

        }

    }
}
