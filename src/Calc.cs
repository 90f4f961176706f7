/*
 * Evaluates a formula held in an iBox and writes the answer back into it. DoCalc takes either the
 * selected text of the focused SimpleFormula or, when nothing is selected, the whole formula tree.
 * FormulaStructurToString walks that tree recursively and appends a VBScript expression to the
 * shared field strF. CulcByMicrosoftScriptControl evaluates the text through the COM script
 * control, and DoCalc cuts the decimals to CmnValue.DecimalDigits. The result then becomes a new
 * trailing SimpleFormula or replaces the selection. strF is cleared only at the start of DoCalc,
 * so the recursive walk must run inside it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;

namespace SikiRaku
{
    public class Calc
    {
        /// <summary>
        /// View model that locates the focused SimpleFormula for DoCalc and supplies the character
        /// classifier bc used when bracketing mixed numbers.
        /// </summary>
        private MainWindow_vm _vm;

        // 【式作楽専用】計算用文字列 ---------------------
        public Calc(MainWindow_vm m)
        {
            _vm = m;
        }

        #region "計算クラス"

        /// <summary>
        /// Expression text built during one calculation. Recursive calls append to it, and the
        /// Frac, Sup and Func branches also insert into, or remove from, text that was already
        /// written.
        /// </summary>
        string strF;    // 計算用式
        /// <summary>
        /// Collects the raw text of selected SimpleFormula items during the walk. DoCalc does not
        /// clear it, so it keeps growing across calculations.
        /// </summary>
        string strF_selected = string.Empty;    // 選択されていた場合の文字列

        /// <summary>
        /// 計算を行います。
        /// 参照渡しにより、分数などの構造を調べることができます。
        /// </summary>
        /// <param name="o"></param>

        public void DoCalc(object o)
        {
            // Only an exact iBox is handled, because GetType is compared rather than tested with
            // is. Any other object, including a subclass, returns without effect.
            if (o.GetType() != typeof(iBox))
            {
                return;
            }else{

                iBox MathFormulIs = (iBox)o;

            // Cleared before use because FormulaStructurToString only appends.
            strF = string.Empty;
            string strC = string.Empty;
            string typ = string.Empty;  // Full:全て PartStr:部分文字列

            // ==============================================
            _vm.ForcusedSF_Search(MathFormulIs);

            // With no focused SimpleFormula both stay 0, which selects the whole-formula path
            // below.
            int SS = 0;
            int SL = 0;
            if (_vm.FocusedSF != null)
            {
                SS = _vm.FocusedSF.SelectionStart;
                SL = _vm.FocusedSF.SelectionLength;
            }

            string strEq = "";

            if (SL == 0)
            {

                // With no selection the last child is checked first. A SimpleFormula whose trimmed
                // text starts with "=", such as the " = result" text appended below, is removed.
                // Evaluating again then replaces the old answer instead of feeding it into the
                // expression. The iBox must have at least one child for this lookup.
                UIElement CurFormula = MathFormulIs.Children[MathFormulIs.Children.Count - 1];
                if (CurFormula.GetType() == typeof(SimpleFormula))
                {
                    string ret = ((SimpleFormula)CurFormula).Text.Trim();
                    if (ret.Length > 0)
                    {
                        if (ret[0].ToString() == "=")
                        {
                            MathFormulIs.Children.Remove(CurFormula);
                        }
                    }
                }
                typ = "Full";
                FormulaStructurToString(MathFormulIs);
            }
            else
            {
                typ = "PartStr";
                // Only the selected characters are evaluated, with no tree walk. SL > 0 here
                // implies a focused SimpleFormula exists.
                strF = _vm.FocusedSF.Text.Substring(SS, SL);
            }
            // ==============================================
            if (strF != "" && strF.Substring(strF.Length - 1, 1) == "=")
            {
                // A trailing "=" typed by the user is dropped, and the answer gets no " = "
                // prefix. For example, "1+2=" evaluates "1+2" and appends "3", while "1+2" appends
                // " = 3".
                strF = strF.Substring(0, strF.Length - 1);
                strEq = "";
            }
            else
            {
                strEq = " = ";
            }
            // Errors come back as text rather than exceptions, so every step below also runs on
            // the message strings.
            strC = CulcByMicrosoftScriptControl(strF);

            // Digits after the decimal point are cut off, not rounded, at CmnValue.DecimalDigits;
            // an exponent is kept after them. For example, "3.14159265358979" with 8 digits gives
            // p=1 and q=10, so the result is "3.14159265", and "3.33333333333333E-06" gives
            // "3.33333333E-06".
            int p = strC.IndexOf(".");
            // Only an upper-case "E" is taken as the start of an exponent.
            int e = strC.IndexOf("E");
            string exponent = (e > -1) ? strC.Substring(e) : "";
            if (p > -1)
            {
                int q = p + 1 + CmnValue.DecimalDigits;
                // Short results such as "2.5" would make q run past the digits, so q is clamped to
                // where the digits end.
                if (q > strC.Length - exponent.Length)
                {
                    q = strC.Length - exponent.Length;
                }
                // The error text " Incalculable..." passes through unchanged: with 8 digits, p is
                // 13 and q becomes 22, which is clamped to its length of 16.
                strC = strC.Substring(0, q) + exponent;
            }

            // A result of "True", as VBScript gives for an equality that holds such as "2=2", adds
            // nothing. "False" and error text are still appended. The single & evaluates both
            // sides, which has no side effect for these string tests.
            if ((typ == "Full") & (strC != "True"))
            {
                // The new SimpleFormula goes last, which is where the next full calculation looks
                // for a leading "=".
                SimpleFormula tmp = new SimpleFormula(_vm);
                tmp.Text = strEq + strC;
                MathFormulIs.Children.Add(tmp);
            }

            if (typ == "PartStr")
            {
                // Replaces exactly the selected range. For example, text "a1+2b" with SS 1 and SL
                // 3 evaluates "1+2" and becomes "a3b".
                _vm.FocusedSF.Text = _vm.FocusedSF.Text.Substring(0, SS) + strC + _vm.FocusedSF.Text.Substring(SS + SL, _vm.FocusedSF.Text.Length - SS - SL);
            }
            // ==============================================

            }
        }

        ///
        /// +－×÷のみによる計算を行う
        ///

        private string CulcByDatatable(string strF)
        {
            // DataTable.Compute evaluates the expression with an empty filter. Any parse or
            // evaluation exception yields the message text instead.
            try
            {
                DataTable dt = new DataTable();
                return dt.Compute(strF, "").ToString();
            }
            catch
            {
                return " Sorry. Can't calc.";
            }
        }

        ///
        /// ScriptControlを利用した数式の計算を行う
        ///

        private string CulcByMicrosoftScriptControl(string strF)
        {
            string ret;
            try
            {
                // The editor's ÷, × and full-width minus are mapped to the ASCII operators that
                // VBScript understands.
                strF = strF.Replace("÷", "/");
                strF = strF.Replace("×", "*");
                strF = strF.Replace("－", "-");

            // ()だけの場合はMicrosoftScriptControlでエラーが起こるので削除
            while (strF.IndexOf("()") > -1)
                {
                    // Repeated until none remain, because removing one pair can expose another:
                    // "(())" becomes "()" and then "".
                    strF = strF.Replace("()", "");
                }

                // If the ProgID is not registered, GetTypeFromProgID returns null, CreateInstance
                // throws, and the catch returns the error text.
                Type tempType = Type.GetTypeFromProgID("MSScriptControl.ScriptControl");
                object obj = Activator.CreateInstance(tempType);
                // With Language set to vbscript, the expression follows VBScript rules: ^ is
                // power, Sqr is square root, Atn is arctangent and Log is the natural logarithm.
                // The tree conversion below relies on these.
                tempType.InvokeMember("UseSafeSubset", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { true });
                tempType.InvokeMember("Language", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { "vbscript" });
                // Eval returns a COM value, and its ToString text is what DoCalc truncates and
                // shows.
                ret = tempType.InvokeMember("Eval", System.Reflection.BindingFlags.InvokeMethod, null, obj, new object[] { strF }).ToString();
            }
            catch
            {
                ret = " Incalculable...";
            }

            return ret;
        }

        /// <summary>
        /// Each node appends its VBScript form to strF in display order. Dispatch uses the exact
        /// runtime type, so an object that is not an iBox, oBox or SimpleFormula adds nothing. An
        /// oBox whose mType matches no branch also adds nothing.
        /// </summary>
        private void FormulaStructurToString(object o)
        {
            // 【処理】※再帰呼出し(オブジェクト渡しのため、戻りを気にする必要なし)
            // 階層目毎に、辻褄が合うように処理してく。
            if (o.GetType() == typeof(iBox))
            {
                iBox i = (iBox)o;
                if (i.Children.Count > 0)
                {
                    // iBox children are converted in order, with nothing added around them.
                    foreach(object ob in i.Children)
                    {
                        FormulaStructurToString(ob);
                    }
                }
            }
            else if (o.GetType() == typeof(oBox))
            {
                oBox j = (oBox)o;

                if (j.mType == mType.Line)
                {
                    // A Line oBox is likewise a plain sequence of its children.
                    if (j.Children.Count > 0)
                    {
                        foreach(object ob in j.Children)
                        {
                            FormulaStructurToString(ob);
                        }
                    }
                }
                else if (j.mType == mType.Fenced)
                {
                    if (j.Children.Count > 0)
                    {
                        // Only a "|" opening bracket changes the output, by adding abs. Every
                        // other bracket kind becomes plain parentheses, so "|2-5|" gives
                        // "abs(2-5)", which evaluates to 3. The content comes from baseFormula,
                        // while the emptiness test uses Children.
                        if (j.brackets.open == "|")
                        {
                            strF += "abs";
                        }
                        strF += "(";
                        foreach (object ob in j.baseFormula.Children)
                        {
                            FormulaStructurToString(ob);
                        }
                        strF += ")";
                    }

                }
                else if (j.mType == mType.Frac)
                {
                    if (j.Children.Count > 0)
                    {
                        bool chkFirst = false;

                        // 分数の前が数値だけの場合は、数値全体をブラケットに入れる
                        if (strF != "" && _vm.bc.WhatTypeIsThisChar(strF[strF.Length - 1]) == "Number")
                        {
                            // The scan walks back from the second-to-last character, since the
                            // last is already known to be a digit, to find where the digit run
                            // starts. It inserts "(" there and appends "+". For "5*2" followed by
                            // 1/3, the text becomes "5*(2+(1)/(3))", which is 5 times 2 1/3.
                            chkFirst = true;
                            bool chkBre = false;
                            for (int n = strF.Length - 2; n >= 0; n += -1)
                            {
                                char c = strF[n];
                                if (_vm.bc.WhatTypeIsThisChar(c) != "Number")
                                {
                                    strF = strF.Insert(n + 1, "(");
                                    strF += "+";
                                    chkBre = true;
                                    break;
                                }
                            }
                            if (!chkBre)
                            {
                                // When every character is a digit, the run starts at index 0, so
                                // "2" becomes "(2+".
                                strF = "(" + strF + "+";
                            }
                        }

                        strF += "(";
                        foreach (object ob in j.numerator.Children)
                        {
                            FormulaStructurToString(ob);
                        }
                        // Numerator and denominator are each parenthesised, so 1+2 over 3 becomes
                        // "(1+2)/(3)" rather than "1+2/3".
                        strF += ")/(";
                        foreach(object ob in j.denominator.Children)
                        {
                            FormulaStructurToString(ob);
                        }
                        strF += ")";

                        if (chkFirst)
                        {
                            // Closes the mixed-number group opened above, after the denominator.
                            strF += ")";
                        }

                    }
                }
                else if (j.mType == mType.Sqrt)
                {
                    strF += "(";
                    if (j.Children.Count > 0)
                    {
                        foreach (object ob in j.Children)
                        {
                            FormulaStructurToString(ob);
                        }
                    }
                    // The square root is written as a power of 0.5, so 9 gives "(9)^0.5", which is
                    // 3.
                    strF += ")^0.5";
                }
                else if (j.mType == mType.Root)
                {
                    strF += "(";
                    if (j.baseFormula.Children.Count > 0)
                    {
                        foreach (object ob in j.baseFormula.Children)
                        {
                            FormulaStructurToString(ob);
                        }
                    }
                    // The nth root becomes base^(1/index), so the cube root of 8 gives
                    // "(8)^(1/(3))", which is 2.
                    strF += ")^(1/(";
                    if (j.root.Children.Count > 0)
                    {
                        foreach (object ob in j.root.Children)
                        {
                            FormulaStructurToString(ob);
                        }
                    }
                    strF += "))";

                }
                else if (j.mType == mType.Sup)
                {
                    if (j.Children.Count > 0)
                    {
                        foreach(object k in j.baseFormula.Children)
                        {
                            // 足し算と引き算は、べき乗ではカッコに括ることにする
                            // 1-2^3 だと、(1-2)^3 になるので
                            // べき乗の最初が単純文字列で、+-で始まっている場合は、
                            // 「+(」か、「-(」の形になるように文字列を動かす
                            if (k == j.baseFormula.Children[0] && k.GetType() == typeof(SimpleFormula) && ((SimpleFormula)k).Text != "")
                            {
                                string sttr = ((SimpleFormula)k).Text;
                                switch (sttr[0])
                                {
                                    // 数字以外が初めの場合にはカッコで括る
                                    case '+':
                                    case '-':
                                    case '*':
                                    case '/':
                                    case '÷':
                                        char sig = sttr[0];
                                        // A leading operator is moved outside the parentheses. For
                                        // example, "-2" as the base yields "-((2)^(...))", so the
                                        // sign stays outside the power. The rest is converted as any
                                        // text is (π, °), then its own copy of the sign is dropped.
                                        strF += sig + "((";
                                        // The sign was written just before "((". The converted
                                        // text therefore starts at textStart with its own copy of
                                        // the sign, and removing one character there drops it. The
                                        // π and ° replacements never change that first operator
                                        // character.
                                        int textStart = strF.Length;
                                        FormulaStructurToString(k);
                                        strF = strF.Remove(textStart, 1);
                                        // continue skips the generic "((" below, which was already
                                        // written together with the sign. Only the first child of
                                        // the base takes this path, and later children are
                                        // appended after it.
                                        continue;
                                }
                            }

                            // The parentheses are opened once, before the first child of the base.
                            if (k == j.baseFormula.Children[0]) strF += "((";
                            FormulaStructurToString(k);
                        }

                        // Base and exponent are each wrapped so that precedence inside them cannot
                        // leak out: base 2 with exponent 3 gives "((2)^(3))".
                        strF += ")^(";
                        foreach(object c in j.sup.Children)
                        {
                            FormulaStructurToString(c);
                        }

                        strF += "))";
                    }
                }
                else if (j.mType == mType.Sub_Log)
                {
                    if (j.mark.Text == "log")
                    {
                        // With the "log" mark, the argument and subscript form the change-of-base
                        // quotient using VBScript's natural log. For example, log base 2 of 8
                        // gives "Log(8)/Log(2)", which is 3.
                        strF += "Log";
                    }
                    if (j.Children.Count > 0)
                    {
                        strF += "(";
                        foreach (object ob in j.baseFormula.Children)
                        {
                            FormulaStructurToString(ob);
                        }
                        strF += ")/Log(";
                        foreach (object ob in j.sub.Children)
                        {
                            FormulaStructurToString(ob);
                        }
                        strF += ")";
                    }

                }
                else if (j.mType == mType.Func)
                {
                    bool sup = false;
                    // Records where this function's text starts, so the exponent wrap at the end
                    // encloses only this function and not earlier parts of strF.
                    int funcStart = strF.Length;
                    if (j.mark.Tag != null)
                    {
                        if (j.Children.Count > 0)
                        {
                            // The function kind is read from the mark's Tag text. A null Tag, an
                            // empty box or an unrecognised value adds nothing.
                            string func = j.mark.Tag.ToString();
                            if (func == "log")
                            {
                                // Plain log maps to VBScript's natural logarithm.
                                strF += "Log(";
                                foreach (object ob in j.baseFormula.Children)
                                {
                                    FormulaStructurToString(ob);
                                }
                                strF += ")";

                            }
                            else if (func == "sin")
                            {
                                sup = true;
                                strF += "Sin(";
                                foreach (object ob in j.baseFormula.Children)
                                {
                                    FormulaStructurToString(ob);
                                }
                                strF += ")";
                            }
                            else if (func == "sin-1")
                            {
                                // Arcsine is built as Atn(x / Sqr(-x*x + 1)), which writes the
                                // argument three times. For example, 0.5 gives Atn(0.577...),
                                // about 0.5236, which is π/6.
                                strF += "Atn((";
                                foreach (object ob in j.baseFormula.Children)
                                {
                                    FormulaStructurToString(ob);
                                }
                                strF += ")/ Sqr(-(";
                                foreach (object ob in j.baseFormula.Children)
                                {
                                    FormulaStructurToString(ob);
                                }
                                strF += ")*(";
                                foreach (object ob in j.baseFormula.Children)
                                {
                                    FormulaStructurToString(ob);
                                }
                                strF += ") + 1))";
                            }
                            else if (func == "cos-1")
                            {
                                // Arccosine is built as Atn(-x / Sqr(-x*x + 1)) + 2*Atn(1), where
                                // 2*Atn(1) is π/2. An argument of 0 therefore gives π/2.
                                strF += "Atn(-(";
                                foreach (object ob in j.baseFormula.Children)
                                {
                                    FormulaStructurToString(ob);
                                }
                                strF += ")/ Sqr(-(";
                                foreach (object ob in j.baseFormula.Children)
                                {
                                    FormulaStructurToString(ob);
                                }
                                strF += ")*(";
                                foreach (object ob in j.baseFormula.Children)
                                {
                                    FormulaStructurToString(ob);
                                }
                                strF += ") + 1))+2*Atn(1)";
                            }
                            else if (func == "cos")
                            {
                                sup = true;
                                strF += "Cos(";
                                foreach (object ob in j.baseFormula.Children)
                                {
                                    FormulaStructurToString(ob);
                                }
                                strF += ")";
                            }
                            else if (func == "tan-1")
                            {
                                // Arctangent maps directly to Atn. Trig functions work in radians,
                                // and the ° replacement supplies the conversion.
                                strF += "Atn(";
                                foreach (object ob in j.baseFormula.Children)
                                {
                                    FormulaStructurToString(ob);
                                }
                                strF += ")";
                            }
                            else if (func == "tan")
                            {
                                sup = true;
                                strF += "tan(";
                                foreach (object ob in j.baseFormula.Children)
                                {
                                    FormulaStructurToString(ob);
                                }
                                strF += ")";
                            }
                        }
                    }
                    // Only sin, cos and tan take an exponent written on the function name, as in
                    // sin²x. Only this function's own text is wrapped.
                    if (sup && j.sup.Parent != null)
                    {
                        // For example, sin² 30° converts to "Sin(30*0.01745...)" and, with an
                        // exponent of 2, is rewrapped as "(Sin(30*0.01745...))^(2)", which is
                        // 0.25. The exponent text comes from the sup box's Summary rather than
                        // from a recursive walk.
                        strF = strF.Insert(funcStart, "(") + ")^(" + j.sup.Summary + ")";
                    }
                }
            }
            else if (o.GetType() == typeof(SimpleFormula))
            {
                SimpleFormula d = (SimpleFormula)o;
                string s = d.Text;

                // π is replaced by the decimal text of Math.PI, so "π/2" evaluates to about
                // 1.5708.
                s = s.Replace("π", Math.PI.ToString());
                // Degrees become a multiplication by π/180. "30°" therefore yields 30 times
                // 0.01745..., which is 0.5236 radians, and Sin of it gives 0.5.
                s = s.Replace("°", "*" + (Math.PI / 180).ToString());

                strF += s;

                if (d.IsSelected)
                {
                    // The raw text, before the π and ° replacements, is what gets recorded.
                    strF_selected += d.Text;
                }
            }
            // 再帰コール終了
        }
        #endregion
    }
}
