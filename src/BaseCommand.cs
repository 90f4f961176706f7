/*
 * Turns editor commands into edits of the formula tree that MainWindow_vm holds, rooted at the
 * iBox _vm.F. Commands insert function templates, superscripts, brackets and typed text, delete
 * selected items or single characters, send simulated key presses, and offer to add a leading "=".
 * The tree holds SimpleFormula text boxes and oBox structures, and each oBox has its own child
 * containers such as baseFormula and sup. _vm.FocusedSF marks where edits go, so most commands
 * first find a focused SimpleFormula or fall back to _vm.LatestSF. The insert commands then build
 * a new oBox and pass it to InsertFormula, which places it around the caret and the selection.
 * Deletion flattens the tree with MakeObjectArray and walks it backwards through DelObject, and it
 * uses caret-based Del and BackSpace handling when nothing selected was removed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace SikiRaku
{
    /// <summary>
    /// Command handlers bound to one view model; every edit reads and writes the tree and the focus
    /// state through _vm.
    /// </summary>
    public class BaseCommand
    {
        /// <summary>
        /// Shared view model that holds the root box F, the focused and latest SimpleFormula, the
        /// undo buffer and the edited flag.
        /// </summary>
        private MainWindow_vm _vm;

        public BaseCommand(MainWindow_vm vm)
        {
            _vm = vm;
        }

        /// <summary>
        /// Inserts a unit template with no selection string, so InsertFormula moves focus with
        /// Du_MoveNext when the target box is empty.
        /// </summary>
        public void AddUnit(object o)
        {
            AddFormula(o, null);
        }

        /// <summary>
        /// The argument must be a FunctionSelector.selectedFunction. When useSelectStr is set, its
        /// selectStr is passed on, so that text is selected inside the inserted template after
        /// insertion.
        /// </summary>
        public void AddFunction(object o)
        {
            FunctionSelector.selectedFunction s = (FunctionSelector.selectedFunction)o;

            if (s.useSelectStr == true)
            {
                AddFormula(s.value, s.selectStr);
            }
            else
            {
                AddFormula(s.value, String.Empty);
            }
        }

        /// <summary>
        /// The argument must be a string naming the template. LoadFunction fills a fresh Line-type
        /// oBox. Insertion and the edited flag happen only when that load reports success;
        /// otherwise the tree is left unchanged.
        /// </summary>
        private void AddFormula(object o, string selectStr = null)
        {
            string value = (string)o;
            oBox ob = new oBox(_vm, mType.Line, _vm.gestureType, null);
            
            if (_vm.ml.LoadFunction(value, ob))
            {
                InsertFormula(ob, selectStr);
                _vm.isEdited = true;
            }
        }

        /// <summary>
        /// Wraps the text or item before the caret as the base of a new oBox of the given type,
        /// with an empty SimpleFormula as its second part. Focus ends in that empty part so the
        /// user can type straight into it.
        /// </summary>
        public void Sup(object o)
        {
            mType mt = (mType)o;

            // コマンドパレットのスイッチの場合にフォーカスがあるアイテムを探す
            _vm.ForcusedSF_Search(_vm.F);

            // それでも見つからないときは最終アイテムを選択
            if (_vm.FocusedSF == null)
            {
                // Both the UI focus and FocusedSF are set here, because every later step reads
                // FocusedSF.
                _vm.LatestSF.Focus();
                _vm.FocusedSF = _vm.LatestSF;
            }

            // Built empty up front. The branches below fill target.baseFormula from either an
            // existing item or a slice of text.
            oBox target = new oBox(_vm, mt, _vm.gestureType, null);
            SimpleFormula baseformula = new SimpleFormula(_vm);
            SimpleFormula supformula = new SimpleFormula(_vm);
            supformula.Text = String.Empty;

            // Caret at the start: there is no text before the caret in this box, so the base must
            // come from the item before it.
            if (_vm.FocusedSF.SelectionStart == 0)
            {
                // 選択カーソルがフォーミュラの先頭にありキャレットが先頭にあるときに指数を使えるものは三角関数しかない
                oBox ocn = _vm.FocusedSF.GetOBox();
                if (ocn != null && ocn.isSinCosTan == true)
                {
                    // Functions flagged isSinCosTan take the exponent on the function itself. Any
                    // existing sup content is replaced by one fresh SimpleFormula, which gets
                    // focus, and the method returns early.
                    ocn.FuncAddSup();

                    UIElementCollection ec = ocn.sup.Children;
                    if (ec.Count > 0)
                    {
                        ec.Clear();
                    }
                    SimpleFormula sf = new SimpleFormula(_vm);
                    ec.Add(sf);
                    sf.Focus();
                    _vm.FocusedSF = sf;
                    return;

                }


                // Otherwise focus steps back one item. The path from the common ancestor down to
                // that previous item picks what to wrap.
                SimpleFormula latestFocusedItem = _vm.FocusedSF;
                    _vm.Du_MoveBack(_vm.FocusedSF);
                var flist = GetCommonAncestor(_vm.FocusedSF, latestFocusedItem);
                // The list starts at the shared ancestor and runs downward. The first oBox or
                // SimpleFormula on it, the outermost one below the ancestor, is moved out of its
                // parent into the base. Focus is restored to the original box so that
                // InsertFormula places the new oBox relative to it.
                foreach (var item in flist)
                {
                    if (item.GetType() == typeof(oBox))
                    {
                        iBox parent = (iBox)item.Parent;
                        parent.Children.Remove(item);
                        target.baseFormula.Children.Add(item);
                        target.sup.Children.Add(supformula);
                        _vm.FocusedSF = latestFocusedItem;
                        _vm.FocusedSF.Focus();
                        InsertFormula(target, null);
                        break;
                    }
                    else
                    if (item.GetType() == typeof(SimpleFormula))
                    {
                        iBox parent = (iBox)item.Parent;
                        parent.Children.Remove(item);
                        target.baseFormula.Children.Add(item);
                        target.sup.Children.Add(supformula);
                        _vm.FocusedSF = latestFocusedItem;
                        _vm.FocusedSF.Focus();
                        InsertFormula(target, null);
                        break;
                    }
                }
            } else
            if (_vm.FocusedSF.Text.Length > 0)
            {
                // SelectionStart is above zero in this branch, so the character just before the
                // caret exists.
                char s = _vm.FocusedSF.Text.Substring(_vm.FocusedSF.SelectionStart - 1, 1)[0];
                string stype = WhatTypeIsThisChar(s);
                int idx = _vm.FocusedSF.SelectionStart - 1;
                SimpleFormula currentFocusedSF = _vm.FocusedSF;
                // Scans left while the characters keep the same class, to find where the run ends
                // at the caret. For "x+12" with the caret at 4: '2' and '1' are Number and '+' is
                // Operator, so idx stops at 2 and the base becomes "12".
                for (int i = idx - 1; i >= 0; i--)
                {
                    char c = _vm.FocusedSF.Text.Substring(i, 1)[0];
                    string ctype = WhatTypeIsThisChar(c);
                    if (stype != ctype)
                    {
                        break;
                    }
                    idx = i;
                }
                baseformula.Text = _vm.FocusedSF.Text.Substring(idx, _vm.FocusedSF.SelectionStart - idx);
                target.baseFormula.Children.Add(baseformula);
                target.sup.Children.Add(supformula);
                // Inserted while FocusedSF is still the original box, so the new oBox goes after
                // it, or after its left half if the caret was mid-text.
                InsertFormula(target, null);

                // If the run took the whole left part, that box is removed. Otherwise it keeps
                // only the text before the run ("x+" in the example), with the caret at its end.
                if (idx == 0)
                {
                    iBox parent = (iBox)_vm.FocusedSF.Parent;
                    parent.Children.Remove(currentFocusedSF);
                } else
                {
                    currentFocusedSF.Text = currentFocusedSF.Text.Substring(0, idx);
                    currentFocusedSF.SelectionStart = currentFocusedSF.Text.Length;
                }

            }
            
            // Reached by both the start-of-box path and the mid-text path; only the sin/cos/tan
            // case returned earlier.
            supformula.Focus();
            _vm.FocusedSF = supformula;
        }

        /// <summary>
        /// Collects each element's parent chain, including the element itself, up to a DisplayUnit
        /// or a null parent. It then walks e1's chain upward until it meets an element that is also
        /// on e2's chain. The reversed prefix runs from that shared ancestor down to e1. If e1
        /// equals e2 the result is just [e1]. If the chains never meet it returns null.
        /// </summary>
        private List<FrameworkElement> GetCommonAncestor(FrameworkElement e1, FrameworkElement e2)
        {
            List<FrameworkElement> tmpflist1 = new List<FrameworkElement>();
            tmpflist1.Add(e1);

            // オーナー一覧を取得する
            for (FrameworkElement f = e1; f != null;)
            {
                if (f.GetType() == typeof(DisplayUnit))
                {
                    break;
                }

                FrameworkElement tmpf = f.Parent as FrameworkElement;
                tmpflist1.Add(tmpf);
                f = tmpf;
            }
            List<FrameworkElement> tmpflist2 = new List<FrameworkElement>();
            tmpflist2.Add(e2);
            for (FrameworkElement f = e2; f != null;)
            {
                if (f.GetType() == typeof(DisplayUnit))
                {
                    break;
                }
                FrameworkElement tmpf = f.Parent as FrameworkElement;
                tmpflist2.Add(tmpf);
                f = tmpf;
            }


            // Elements are compared by reference, so the first e1-side ancestor that also appears
            // on e2's chain ends the search.
            List<FrameworkElement> tmpflist3 = new List<FrameworkElement>();
            foreach (FrameworkElement item in tmpflist1)
            {
                tmpflist3.Add(item);
                foreach (FrameworkElement item2 in tmpflist2)
                {
                    if (item == item2)
                    {
                        tmpflist3.Reverse();
                        return tmpflist3;
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Sorts a character into Number, Operator, Alphabet or Other, which decides where Sup
        /// splits a run of text. Besides ASCII digits and letters, the listed numeric code ranges
        /// also count as Number or Alphabet. Everything else is Other, so in "1.5" with the caret
        /// at the end only "5" becomes the base.
        /// </summary>
        public string WhatTypeIsThisChar(char c)
        {
            if ('0'<= c && c <= '9')
            {
                return "Number";
            }
            // Includes the two codes that WriteString writes in place of "/" and "*".
            if (c == 247 || c == 215 || c == '-' || c == '+' || c == '=')
            {
                return "Operator";
            }
            if ('a' <= c && c <= 'z' || (c >= 65345 && c <= 65370))
            {
                return "Alphabet";
            }
            if ('A' <= c && c <= 'Z' || (c >= 65313 && c <= 65338))
            {
                return "Alphabet";
            }
            if (c >= 65296 && c <= 65305)
            {
                return "Number";
            }
            return "Other";
        }

        /// <summary>
        /// Places oB in the focused box's parent relative to the caret and selection. It may trim
        /// or split the focused text. It silently does nothing when there is no focused box or the
        /// box has no parent.
        /// </summary>
        public void InsertFormula(oBox oB, string selectStr = null)
        {
            _vm.FocusedSF_Check();
            if (_vm.FocusedSF == null)
            {
                return;
            }
            // Positions are indexes into the parent's Children, so the new oB becomes a sibling of
            // the focused SimpleFormula.
            iBox parent = (iBox)_vm.FocusedSF.Parent;
            if (parent == null)
            {
                return;
            }
            Int32 pos = parent.Children.IndexOf(_vm.FocusedSF);
            var selStart = _vm.FocusedSF.SelectionStart;
            var abcText = _vm.FocusedSF.Text;
            var abcTextLength = abcText.Length;
            var selLen = _vm.FocusedSF.SelectionLength;

            // With an empty box, the empty SimpleFormula stays in front of oB.
            if (abcTextLength == 0)
            {
                // フォーミュラ・ボックスが空の場合
                parent.Children.Insert(pos + 1, oB);
                // Without a selection string the caret moves past or into the new item. With one,
                // the selection step at the end places the focus.
                if (selectStr == null || selectStr == String.Empty)
                {
                    _vm.Du_MoveNext(oB);
                }
            } else
            if (selStart == 0)
            {
                // 選択カーソルが先頭にあるとき
                if (selLen == abcTextLength)
                {
                    // 全選択状態のとき
                    _vm.FocusedSF.Text = String.Empty;
                    parent.Children.Insert(pos + 1, oB);
                } else
                if (0 < selLen && selLen < abcTextLength)
                {
                    // 一部選択状態のとき(フォーミュラ・ボックスの先頭から選択－その１)
                    _vm.FocusedSF.Text = _vm.FocusedSF.Text.Remove(0, selLen);
                    // chkAndInsertVoidSF may add an empty SimpleFormula and shift pos, so oB is
                    // always inserted right after a text box.
                    chkAndInsertVoidSF(parent, ref pos);    // 任意のオブジェクトの前に配置しようとしたときにその前が SimpleFormula ではないとき新規に SimpleFormula を配置する
                    parent.Children.Insert(pos, oB);
                } else
                {
                    // _vm.FocusedSF.SelectionLength == 0
                    // フォーミュラ・ボックスの任意の位置にカーソルがあるとき
                    chkAndInsertVoidSF(parent, ref pos);    // 任意のオブジェクトの前に配置しようとしたときにその前が SimpleFormula ではないとき新規に SimpleFormula を配置する
                    parent.Children.Insert(pos, oB);
                }

            } else
            if (selStart == abcTextLength && abcTextLength > 0)
            {
                // 選択カーソルが末尾にあるとき
                parent.Children.Insert(pos + 1, oB);
            }
            else
            if (selStart == abcTextLength - selLen)
            {
                // 選択カーソルの右側が選択状態のとき
                _vm.FocusedSF.Text = _vm.FocusedSF.Text.Remove(selStart, selLen);
                parent.Children.Insert(pos + 1, oB);
            }
            else
            {
                // 選択カーソルが任意位置にありフォーミュラ・ボックスの先頭と末尾以外にあるとき
                string x1;
                string x2;
                x1 = _vm.FocusedSF.Text.Substring(0, selStart);
                x2 = _vm.FocusedSF.Text.Substring(selStart);
                _vm.FocusedSF.Text = x1;
                parent.Children.Insert(pos + 1, oB);
                _vm.FocusedSF.SelectionStart = abcTextLength;

                if (x2 != String.Empty)
                {
                    SimpleFormula sf = new SimpleFormula(_vm);
                    sf.Text = x2;
                    parent.Children.Insert(pos + 2, sf);
                    _vm.FocusedSF = sf;
                }
                _vm.FocusedSF.Focus();
            }

            // A null or empty selectStr skips the selection step.
            if (selectStr != null && String.Empty != selectStr)
            {
                // 入力欄に多項式を入力し、選択文字列を引数に与えることでその選択文字列を選択状態にする。
                // 挿入したオブジェクト内を検索し、最初に現れる要素を選択状態にする。

                SimpleFormula focusedItem = null;
                int return_selectStart = 0;

                ArrayList al = new ArrayList();
                // OriginalCount starts at the number of collected children and serves as the
                // initial bound for the smallest indexAmongObox seen so far.
                oB.GetAllChildren(oB, al);
                var OriginalCount = al.Count;

                // For each iBox, this checks every SimpleFormula whose parent is that box. A match
                // is kept only if its box has a lower indexAmongObox than the best so far, so ties
                // keep the first match found. The selection covers the first occurrence of
                // selectStr within the chosen text.
                foreach (object item in al)
                {
                    if (item.GetType() == typeof(iBox))
                    {
                        iBox box = (iBox)item;
                        foreach (object item2 in al)
                        {
                            if (item2.GetType() == typeof(SimpleFormula))
                            {
                                SimpleFormula text = (SimpleFormula)item2;
                                if (box == (iBox)text.Parent)
                                {
                                    int i = text.Text.IndexOf(selectStr);
                                    if (i >= 0)
                                    {
                                        if (box.indexAmongObox < OriginalCount)
                                        {
                                            OriginalCount = box.indexAmongObox;
                                            focusedItem = text;
                                            return_selectStart = i;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // When nothing matched, focusedItem stays null and the focus stays where it is.
                if (focusedItem != null)
                {
                    focusedItem.SelectionStart = return_selectStart;
                    focusedItem.SelectionLength = selectStr.Length;
                    _vm.FocusedSF = focusedItem;
                    _vm.FocusedSF.Focus();
                }
            }
        }

        /// <summary>
        /// Makes sure a SimpleFormula sits right before objPos. At position 0 an empty one is
        /// inserted at the front. Elsewhere one is inserted only if the preceding sibling is not a
        /// SimpleFormula. Each insertion increments objPos so it still points at the original
        /// element. For example, [oBox, SF] with objPos 1 becomes [oBox, empty, SF] with objPos 2.
        /// A negative objPos, meaning the element was not found, changes nothing.
        /// </summary>
        private void chkAndInsertVoidSF(iBox p, ref int objPos)
        {
            if (objPos < 0)
            {
                return;
            }
            else
            if (objPos == 0)
            {
                p.Children.Insert(0, new SimpleFormula(_vm));
                objPos = objPos + 1;
            } else
            {
                if (p.Children[objPos - 1].GetType() != typeof(SimpleFormula))
                {
                    p.Children.Insert(objPos, new SimpleFormula(_vm));
                    objPos = objPos + 1;
                }
            }
        }


        /// <summary>
        /// Accumulator for GetLevel. It is only ever incremented there, so a count starts from
        /// whatever value lv already holds.
        /// </summary>
        private int lv = 0;

        /// <summary>
        /// Walks up the Parent chain through oBox, iBox and SimpleFormula elements. It adds one for
        /// each oBox of type Sup or Sub_Log and stops at null or at any other element type.
        /// </summary>
        private void GetLevel(object o)
        {
            if (o == null)
            {
                return;
            }
            if (o.GetType() == typeof(oBox))
            {
                oBox ob2 = (oBox)o;
                if (ob2.mType == mType.Sup || ob2.mType == mType.Sub_Log)
                {
                    lv = lv + 1;
                }
                GetLevel(ob2.Parent);
            }
            else
            if (o.GetType() == typeof(iBox))
            {
                iBox ib = (iBox)o;
                GetLevel(ib.Parent);
            }
            else
            if (o.GetType() == typeof(SimpleFormula))
            {
                SimpleFormula sf = (SimpleFormula)o;
                GetLevel(sf.Parent);
            }
        }


        /// <summary>
        /// Acts only on a BracketOption. It inserts a Fenced oBox with an empty SimpleFormula
        /// inside, then moves focus into it, overriding whatever focus InsertFormula set.
        /// </summary>
        public void Bracket(object o)
        {
            if (o.GetType() == typeof(BracketOption))
            {
                BracketOption bo = (BracketOption)o;
                oBox ob = new oBox(_vm, mType.Fenced, _vm.gestureType, bo);
                SimpleFormula sf = new SimpleFormula(_vm);
                ob.baseFormula.Children.Add(sf);
                InsertFormula(ob, null);
                sf.Focus();
                _vm.FocusedSF = sf;
                _vm.isEdited = true;
            }
        }

        public void WriteString(object o)
        {
            // "/" and "*" are stored as the division and multiplication signs that
            // WhatTypeIsThisChar classes as Operator.
            string s = (string)o;
            if (s == "/")
            {
                s = "÷";
            } else
            if (s == "*")
            {
                s = "×";
            }

            // コマンドパレットのスイッチの場合にフォーカスがあるアイテムを探す
            _vm.ForcusedSF_Search(_vm.F);

            // それでも見つからないときは最終アイテムを選択
            if (_vm.FocusedSF == null)
            {
                _vm.LatestSF.Focus();
                _vm.FocusedSF = _vm.LatestSF;
            }

            int sStart = _vm.FocusedSF.SelectionStart;

            // Replaces the current selection, or nothing when there is none, with s. For "a+b"
            // with "+" selected and s = "×", the result is "a" + "×" + "b" and the caret lands at
            // 2. The edited flag is not set here.
            _vm.FocusedSF.Text = _vm.FocusedSF.Text.Substring(0, sStart) + s + _vm.FocusedSF.Text.Substring(sStart + _vm.FocusedSF.SelectedText.Length, _vm.FocusedSF.Text.Length - sStart - _vm.FocusedSF.SelectedText.Length);
            _vm.FocusedSF.SelectionStart = sStart + s.Length;
        }

        /// <summary>
        /// Filled by GetSelectionCount; reset to zero before each count.
        /// </summary>
        private int SelectionCount = 0;

        /// <summary>
        /// Runs before typed input. If any text or item is selected anywhere under F, deletion is
        /// wrapped in an undo command so the typed input replaces the selection.
        /// </summary>
        public void DeleteSelectionBeforeInput()
        {
            SelectionCount = 0;
            GetSelectionCount( _vm.F );
            _vm.FocusedSF_Check();
            if (_vm.FocusedSF == null)
            {
                return;
            }
            else
            if (_vm.FocusedSF.SelectedText.Length > 0 || SelectionCount > 0)
            {
                // The key string "Dummy" is neither "Del" nor "BackSpace". If it reaches
                // DelObjects and nothing was deleted, no character is removed at the caret.
                UndoReg.AddCmd cmd = new UndoReg.AddCmd(_vm, _vm.F, new UndoReg.func(DelObjects), "Dummy");
                _vm.undoBuf.Do(cmd);

                _vm.isEdited = true;
            }
        }

        /// <summary>
        /// Recursively counts selected items. A SimpleFormula counts if it is marked selected or
        /// has selected text. oBox and iBox count when selected, and their children are visited
        /// too. Other element types are neither counted nor descended into.
        /// </summary>
        private void GetSelectionCount(object o)
        {
            if (o.GetType() == typeof(SimpleFormula))
            {
                SimpleFormula sf = (SimpleFormula)o;
                if (sf.IsSelected == true || sf.SelectedText.Length > 0)
                {
                    SelectionCount = SelectionCount + 1;
                }
            }
            else
            if (o.GetType() == typeof(oBox))
            {
                oBox ob = (oBox)o;
                if (ob.IsSelected == true)
                {
                    SelectionCount = SelectionCount + 1;
                }
                if (ob.Children.Count > 0)
                {
                    foreach (UIElement item in ob.Children)
                    {
                        GetSelectionCount(item);
                    }
                }
            }
            else
            if (o.GetType() == typeof(iBox))
            {
                iBox ib = (iBox)o;
                if (ib.IsSelected == true)
                {
                    SelectionCount = SelectionCount + 1;
                }
                if (ib.Children.Count > 0)
                {
                    foreach (UIElement item in ib.Children)
                    {
                        GetSelectionCount(item);
                    }
                }
            }
        }


        /// <summary>
        /// Simulates a full key press for key-type command palette buttons. It returns focus to the
        /// main window and a SimpleFormula so that the focused element receives the events.
        /// </summary>
        public void SendKeySpecial(object o)
        {
            Key k = (Key)o;

            //コマンドパレットのスイッチは boolean で呼んでいるのでメインウインドウにフォーカスを戻す
            _vm.Mw_Forcus();
            
            // コマンドパレットのスイッチの場合にフォーカスがあるアイテムを探す
            _vm.ForcusedSF_Search(_vm.F);

            // それでも見つからないときは最終アイテムを選択
            if (_vm.FocusedSF == null)
            {
                // Unlike the other commands, this only moves UI focus and leaves FocusedSF
                // unchanged.
                _vm.LatestSF.Focus();
            }

            // Only the first presentation source is used, because of the break. The same event
            // args are sent as KeyDown and then KeyUp. If there are no sources, no key is sent.
            foreach (PresentationSource source in PresentationSource.CurrentSources)
            {
                KeyEventArgs keyArg = new KeyEventArgs(
                    Keyboard.PrimaryDevice,
                    source,
                    0, // tick count.
                    k);

                keyArg.RoutedEvent = UIElement.KeyDownEvent;
                InputManager.Current.ProcessInput(keyArg);

                keyArg.RoutedEvent = UIElement.KeyUpEvent;
                InputManager.Current.ProcessInput(keyArg);
                break;
            }


        }

        /// <summary>
        /// Removes everything selected under F. The counter i records whether anything changed; if
        /// nothing did, the key string selects caret-based Del or BackSpace behavior. The key must
        /// be a string.
        /// </summary>
        public void DelObjects(object key)
        {
            
            int i = 0;

            ArrayList ItemBuf = new ArrayList();
            iBox ib = _vm.F;
            MakeObjectArray(ib, ItemBuf);
            // Items are in pre-order, so walking backwards handles each container's descendants
            // before the container itself, and later siblings before earlier ones.
            for (int idx = ItemBuf.Count - 1; idx > -1; idx--)
            {
                string strOBJ = ItemBuf[idx].GetType().Name;
                if (ItemBuf[idx].GetType() == typeof(SimpleFormula))
                {
                    SimpleFormula sf = (SimpleFormula)ItemBuf[idx];
                    DependencyObject oembox = sf.Parent;
                    if (oembox.GetType() == typeof(iBox))
                    {
                        iBox ib2 = (iBox)oembox;
                        // A selected SimpleFormula that is the only child of its box is emptied
                        // rather than removed, so the box keeps a text field to type into.
                        if (ib2.Children.Count == 1)
                        {
                            if (sf.IsSelected == true)
                            {
                                sf.Text = String.Empty;
                                sf.IsSelected = false;
                                _vm.FocusedSF = sf;
                                i = i + 1;
                                continue;
                            }
                        }
                    }
                }

                if (DelObject(ItemBuf[idx]) == true)
                {
                    i = i + 1;
                    // After a removal, focus goes to the nearest SimpleFormula earlier in document
                    // order. Its caret moves to the end unless it has a selection.
                    if (strOBJ == "SimpleFormula" || strOBJ == "oBox")
                    {
                        for (int j = idx - 1; j > - 1; j--)
                        {
                            if (ItemBuf[j].GetType() == typeof(SimpleFormula))
                            {
                                _vm.FocusedSF = (SimpleFormula)ItemBuf[j];
                                if (_vm.FocusedSF.SelectionLength == 0)
                                {    
                                    _vm.FocusedSF.SelectionStart = _vm.FocusedSF.Text.Length;
                                }
                                break;
                            }
                        }

                    }
                }
                if (ItemBuf[idx].GetType() == typeof(SimpleFormula))
                {
                    SimpleFormula sf = (SimpleFormula)ItemBuf[idx];
                    // Cuts selected text out of a box. For "abcd" with SelectionStart 1 and
                    // SelectionLength 2, the result is "a" + "d" = "ad" with the caret at 1.
                    if (sf.SelectionLength > 0)
                    {
                        int fistIdx = sf.SelectionStart;
                        int secondIdx = fistIdx + sf.SelectionLength;
                        sf.Text = sf.Text.Substring(0, fistIdx) + sf.Text.Substring(secondIdx, sf.Text.Length - secondIdx);
                        sf.SelectionStart = fistIdx;
                        i++;
                    }
                }
            }

            // Del,BackSpace のときのカーソル移動
            string keyStr = (String)key;
            // This branch runs only when no selection caused a change.
            if (i == 0)
            {
                // コマンドパレットのスイッチの場合にフォーカスがあるアイテムを探す
                _vm.ForcusedSF_Search(_vm.F);
                if (_vm.FocusedSF == null)
                {
                    return;
                }
                else
                if (_vm.FocusedSF.Parent == null)
                {
                    return;
                }
                else
                {
                    int FocusedAreaTextLength = _vm.FocusedSF.Text.Length;
                    int SelectionStart = _vm.FocusedSF.SelectionStart;

                    if (keyStr == "Del")
                    {
                        // Del at the end of the text moves to the next item. If the caret moved
                        // and the box left behind is empty, it is removed, along with its
                        // enclosing oBox when that oBox is now empty. If the move entered a
                        // different oBox, that oBox is removed and focus returns to the original
                        // box.
                        if (SelectionStart == FocusedAreaTextLength)
                        {
                            SimpleFormula orgSF = _vm.FocusedSF;
                            oBox ob = orgSF.GetOBox();
                            _vm.Du_MoveNext(_vm.FocusedSF);
                            if (orgSF.Text == String.Empty && _vm.FocusedSF != orgSF)
                            {
                                iBox ibox = (iBox)orgSF.Parent;
                                ibox.Children.Remove(orgSF);

                                if (ibox.Children.Count == 0)
                                {
                                    if (ob != null)
                                    {
                                        if (ob.IsEmpty == true)
                                        {
                                            iBox ob_ibox = (iBox)ob.Parent;
                                            if (ob_ibox != null)
                                            {
                                                ob_ibox.Children.Remove(ob);
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                oBox oB2 = _vm.FocusedSF.GetOBox();
                                if (oB2 != orgSF.GetOBox())
                                {
                                    if (oB2 != null)
                                    {
                                        oB2.RemoveThis();
                                    }
                                    _vm.FocusedSF = orgSF;
                                }
                            }
                            return;
                        }
                        else
                        {
                            //カーソルはテキストの任意の位置（及び先頭）にある
                            string tmpStr = _vm.FocusedSF.Text;
                            // Removes the character after the caret. For "abc" with the caret at
                            // 1, the result is "ac" and the caret stays at 1.
                            _vm.FocusedSF.Text = tmpStr.Substring(0, SelectionStart) + tmpStr.Substring(SelectionStart + 1, FocusedAreaTextLength - SelectionStart - 1);
                            _vm.FocusedSF.SelectionStart = SelectionStart;
                        }
                    }
                    else
                    if (keyStr == "BackSpace")
                    {
                        // At the start of a box, BackSpace moves to the previous item. The
                        // enclosing oBox is removed if it is now empty, and the focus is
                        // rechecked.
                        if (SelectionStart == 0)
                        {
                            // SimpleFormula内のカーソルがフォーミュラの先頭にありキャレットが先頭にある
                            oBox ob = _vm.FocusedSF.GetOBox();
                            _vm.Du_MoveBack(_vm.FocusedSF);
                            if (ob != null && ob.IsEmpty == true)
                            {
                                iBox ob_ibox = (iBox)ob.Parent;
                                if (ob_ibox != null)
                                {
                                    ob_ibox.Children.Remove(ob);
                                }
                            }
                            _vm.FocusedSF_Check();
                            return;
                        }
                        else
                        {
                            // カーソルがフォーミュラの任意の位置にある
                            string tmpStr = _vm.FocusedSF.Text;
                            // Removes the character before the caret. For "abc" with the caret at
                            // 2, the result is "ac" with the caret at 1.
                            _vm.FocusedSF.Text = tmpStr.Substring(0, SelectionStart - 1) + tmpStr.Substring(SelectionStart);
                            _vm.FocusedSF.SelectionStart = SelectionStart - 1;
                        }
                    }
                }
            }
            // Every path that did not return puts UI focus back on FocusedSF.
            _vm.FocusedSF.Focus();
        }

        /// <summary>
        /// Removes o if it is selected and reports whether anything was done. iBox elements and
        /// unselected items are never removed.
        /// </summary>
        private bool DelObject(object o)
        {
            bool b = false;
            DependencyObject obj;

            if (! (o.GetType() == typeof(iBox)))
            {
                if (o.GetType() == typeof(oBox))
                {
                    oBox oB = (oBox)o;
                    if (oB.IsSelected == true)
                    {
                        oB.RemoveThis();
                        b = true;
                    }
                } else
                if (o.GetType() == typeof(SimpleFormula))
                {
                    SimpleFormula SF = (SimpleFormula)o;
                    if (SF.IsSelected == true)
                    {
                        obj = SF.Parent;
                        if (obj.GetType() == typeof(iBox))
                        {
                            iBox ib = (iBox)obj;
                            UIElementCollection uic = ib.Children;
                            if (uic.Count > 0)
                            {
                                // After the removal, if no SimpleFormula is left among the
                                // siblings, an empty one is appended so the box can still take
                                // input.
                                uic.Remove(SF);
                                b = true;
                                bool simpleformulaFound = false;
                                foreach (var item in uic)
                                {
                                    if (item.GetType().Name == "SimpleFormula")
                                    {
                                        simpleformulaFound = true;
                                        break;
                                    }
                                }

                                if (simpleformulaFound == false)
                                {
                                    SimpleFormula sf = new SimpleFormula(_vm);
                                    ib.Children.Add(sf);
                                }
                            } else
                            {
                                SF.Text = String.Empty;
                                b = true;
                            }
                        }
                    }
                }
            }
            return b;
        }

        /// <summary>
        /// Walks up from start's parent, excluding start itself. It returns true if target is an
        /// oBox on that chain. The walk ends once it has passed the iBox that is the root F.
        /// </summary>
        private bool IsAncestor(FrameworkElement target, FrameworkElement start)
        {
            iBox ibox = null;
            FrameworkElement f1 = (FrameworkElement)start.Parent;
            while (ibox != _vm.F)
            {
                if (f1.GetType() == typeof(iBox))
                {
                    ibox = (iBox)f1;
                } else
                if (f1.GetType() == typeof(oBox))
                {
                    f1 = (oBox)f1;
                    if (target == f1)
                    {
                        return true;
                    }
                }
                f1 = (FrameworkElement)f1.Parent;
            }
            return false;
        }

        /// <summary>
        /// Pre-order flattening: each element is added before its children. Only iBox and oBox
        /// elements are descended into.
        /// </summary>
        private void MakeObjectArray(Object o, ArrayList buf)
        {
            buf.Add(o);
            if (o.GetType() == typeof(iBox))
            {
                iBox ib = (iBox)o;
                if (ib.Children.Count > 0 )
                {
                    foreach (Object osubItem in ib.Children )
                    {
                        MakeObjectArray(osubItem, buf);
                    }
                }
            }
            else
            if (o.GetType() == typeof(oBox))
            {
                oBox oB = (oBox)o;
                if (oB.Children.Count > 0)
                {
                    foreach (Object osubItem in oB.Children)
                    {
                        MakeObjectArray(osubItem, buf);
                    }
                }
            }
        }


        /// <summary>
        /// Looks at the root F only when its first child is a SimpleFormula. If the formula summary
        /// contains no "=", it shows a prompt whose answer goes to AddEqual.
        /// </summary>
        public void EqualChk()
        {
            if (_vm.F.Children[0].GetType().Name == "SimpleFormula")
            {
                if (_vm.F.Summary.IndexOf("=") == -1)
                {
                    List<MessageContnt> lmsg = new List<MessageContnt>();
                    MessageContnt mc = new MessageContnt();
                    mc.Text = MultiLingual.msg_05;
                    mc.FontSize = 20;
                    mc.TextAlignment = HorizontalAlignment.Center;
                    mc.LineSpacing = 29;
                    lmsg.Add(mc);
                    _vm.MessageBox(lmsg, AddEqual, MultiLingual.msg_06, MultiLingual.msg_07);
                }
            }
        }

        /// <summary>
        /// On Yes, a new "=" box is inserted as the first child of F, ahead of the existing first
        /// SimpleFormula, and the formula is marked edited. Any other answer changes nothing.
        /// </summary>
        private void AddEqual(MessageBoxResult ret)
        {
            if (ret == MessageBoxResult.Yes)
            {
                SimpleFormula sf = new SimpleFormula(_vm);
                sf.Text = "=";
                _vm.F.Children.Insert(0, sf);
                _vm.isEdited = true;
            }
        }
    }
}
