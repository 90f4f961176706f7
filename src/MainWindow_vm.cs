/*
 * Coordinates the main screen. It keeps the list of stored formulas, the active index and an
 * edited flag, and it routes the current formula through a display unit that owns it. The
 * constructor creates the helper objects, but the display unit, formula list and function selector
 * only arrive through MvvmLinkAfterLoad, so that call must come before F, focus handling or most
 * list operations are used. Saving puts a clone of F into the list at ActiveFormula. Moving
 * between formulas first asks, through a message-box callback, whether to save unsaved edits.
 * Setting the culture, licence key or version number recomputes language, licence state or
 * application number.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Xml;
using System.Collections.Generic;

namespace SikiRaku
{
    /// <summary>
    /// メイン画面のVieuwModel
    /// </summary>
    public class MainWindow_vm
    {
        // メイン画面
        private MainWindow _mw;

        /// <summary>
        /// 数式一覧
        /// </summary>
        public Collection<iBox> formulas { get; set; } = new Collection<iBox>();

        /// <summary>
        /// ユーザーの操作からキー送出
        /// </summary>
        public CommandMapper cm { get; set; }

        /// <summary>ジェスチャー処理</summary>
        public Gesture gst { get; set; }

        /// <summary>基本的なコマンド処理</summary>
        public BaseCommand bc { get; set; }

        /// <summary>
        /// 数式クラス一覧リンク
        /// </summary>
        private FormulaList _fl;

        /// <summary>
        /// 数式表示
        /// </summary>
        private DisplayUnit _du;

        /// <summary>
        /// 関数定義選択
        /// </summary>
        private FunctionSelector _funcSel;

        /// <summary>
        /// ドラッグ中の式を識別するクラス
        /// </summary>
        public DragLine dLine { get; set; } = new DragLine();

        /// <summary>アンドゥー用バッファ</summary>
        public UndoBuf undoBuf { get; set; }

        /// <summary>
        /// 編集中かどうか
        /// </summary>
        public bool isEdited { get; set; }

        /// <summary>近接式までの距離</summary>
        public double dist { get; set; }
        /// <summary>最も近い最下層式</summary>
        public SimpleFormula nearestSF { get; set; }
        /// <summary>編集用に最後に配置したSimpleFormula</summary>
        public SimpleFormula LatestSF { get; set; }
        /// <summary>左打ち、右打ちフラグ</summary>
        public int LR { get; set; }

        /// <summary>ctrlから始まったか</summary>
        public bool startWithCtrl { get; set; }

        /// <summary>キーボードの入力源</summary>
        public System.Windows.Interop.HwndSource source { get; set; }

        /// <summary>ライセンスが認証されているかどうか</summary>
        public bool LicChk { get; set; }

        /// <summary>ピン留めフラグ</summary>
        private bool _pined;

        public Calc calc { get; set; }
        public ConvMathML ml { get; set; }

        private SimpleFormula _FocusedSF;
        public SimpleFormula FocusedSF { get { return _FocusedSF; } set { _FocusedSF = value; } }
        /// <summary>
        /// Both focus helpers forward to the display unit, so they need MvvmLinkAfterLoad to have
        /// run; before that _du is null and the call throws.
        /// </summary>
        public void FocusedSF_Check() { _du.CheckFocusedSF(); }
        public void ForcusedSF_Search(object o) { _du.SearchForcusedSF(o); }

        /// <summary>
        /// アンドゥーで数式を置き換える
        /// </summary>
        public void UndoReplace(iBox f)
        {
            // Setting F writes into the display unit's formula; the same object is then handed to
            // the display unit's ReFocus.
            this.F = f;
            _du.ReFocus(f);
        }

        public License lic { get; set; }
        public Others ot { get; set; }
        public MainWindow_vm(MainWindow mw)
        {
            // Each helper receives this view model at construction. The display unit, formula list
            // and function selector do not exist yet and are linked later by MvvmLinkAfterLoad.
            _mw = mw;
            cm = new CommandMapper(_mw, this);
            gst = new Gesture(this);
            bc = new BaseCommand(this);
            undoBuf = new UndoBuf();
            calc = new Calc(this);
            ml = new ConvMathML(this);
            lic = new License(this);
            ot = new Others(this);
            string selfPath = _mw.GetType().Assembly.Location;
            // aName is the assembly file name without its extension, so a path ending in "X.exe"
            // gives "X". The vsNum and licKey setters both use it.
            aName = System.IO.Path.GetFileNameWithoutExtension(selfPath);
        }

        /// <summary>
        /// 数式クラスと、表示クロスを連携して関数選択クラスをロードしたあとの初期処理
        /// </summary>
        public void MvvmLinkAfterLoad(FormulaList fl, DisplayUnit du, FunctionSelector fs)
        {
            _fl = fl;
            _du = du;
            _funcSel = fs;
            F = _du.f;
            // The focused simple formula is searched from the display unit's current top formula,
            // which F returns here.
            ForcusedSF_Search(F);
            // The command mapper receives the display unit and function selector only after they
            // are stored, so it shares the same instances.
            cm.MvvmLinkAfterLoad(_du, _funcSel);
        }

        /// <summary>
        /// 最上位数式
        /// </summary>
        public iBox F
        {
            // F has no field of its own. Both accessors go straight to _du.f, so F throws until
            // MvvmLinkAfterLoad has set _du.
            get
            {
                return _du.f;
            }
            set
            {
                _du.f = value;
            }
        }

        private MainWindow.Mode _mode;
        /// <summary>
        /// 入力モード
        /// </summary>
        public MainWindow.Mode mode
        {
            get
            {
                return _mode;
            }
            set
            {
                // The main window is told only on a real change; assigning the current mode again
                // just stores it.
                bool ret = _mode != value;
                _mode = value;
                if (ret)
                    _mw.ModeChaged();
            }
        }

        /// <summary>アクティブ数式インデックス</summary>
        private int _activeFormula;
        /// <summary>アクティブ数式インデックス</summary>
        public int ActiveFormula
        {
            get
            {
                return _activeFormula;
            }
            set
            {
                bool ret = _activeFormula != value;
                _activeFormula = value;
                // The formula list is updated only on a change, and only once it is linked. Before
                // linking, the index lives here alone.
                if (ret)
                {
                    if (_fl != null)
                        _fl.ActiveFormulaIndex = _activeFormula;
                }
            }
        }

        /// <summary>
        /// アクティブ数式を保存
        /// </summary>
        public void SaveFormula()
        {
            // Nothing is stored unless the current formula was edited, and the flag is cleared
            // afterwards so repeated calls do not store again.
            if (this.isEdited)
            {
                // With an empty list the formula becomes entry 0. Otherwise it overwrites the slot
                // at ActiveFormula, which must be a valid index or the indexer throws.
                if (formulas.Count == 0)
                {
                    formulas.Add(this.F.Clone());
                    _fl.DispFormulaList();
                    this.ActiveFormula = 0;
                }
                else
                {
                    formulas[ActiveFormula] = this.F.Clone();
                    _fl.DispFormulaList();
                }
                this.isEdited = false;
            }
        }
        /// <summary>
        /// 新数式
        /// </summary>
        public void NewFormula()
        {
            //空白で登録されていた数式をリストから除去する
            for (int i = formulas.Count - 1; i >= 0; i--)
            {
                // Entries with an empty Summary are dropped. Walking from the end keeps RemoveAt
                // from shifting entries not yet visited. For example, with summaries "a", "", ""
                // the loop removes index 2, then index 1, and leaves one entry.
                if (formulas[i].Summary == "")
                    formulas.RemoveAt(i);
            }

            this._du.Clear();
            // The display unit's own formula object is appended, not a clone, so the new list
            // entry and the displayed formula are the same instance. ActiveFormula then points at
            // it as the last index.
            this.formulas.Add(this._du.f);
            _fl.DispFormulaList();
            this.ActiveFormula = this.formulas.Count - 1;
            _fl.ForcusFormula(this.ActiveFormula);
            this.F = this._du.f;
        }
        /// <summary>
        /// 指定位置に数式を挿入する
        /// </summary>
        public void InsertFormula(int fIndex, iBox f)
        {
            // The current formula is saved at the old ActiveFormula before the display is cleared.
            // fIndex must lie in 0..Count, and ActiveFormula is left for the caller to adjust.
            this.SaveFormula();
            this._du.Clear();
            this.formulas.Insert(fIndex, f);
            _fl.DispFormulaList();
        }
        /// <summary>
        /// アクティブ数式をコピーする
        /// </summary>
        public void CopyFormula()
        {
            this.SaveFormula();
            // After saving, F becomes a clone and is marked edited, so the copy is what is now
            // being edited.
            this.F = this.F.Clone();
            this.isEdited = true;
            // At the last index the copy is appended. Otherwise it goes right after the active
            // formula: with 3 formulas and ActiveFormula 0, it is inserted at 1 and ActiveFormula
            // becomes 1. InsertFormula saves again while isEdited is true, so the slot at
            // ActiveFormula first receives a clone of the copy.
            if (ActiveFormula == this.formulas.Count - 1)
            {
                //最後なので末尾に登録する
                this.formulas.Add(this.F);
                _fl.DispFormulaList();
                this.ActiveFormula = formulas.Count - 1;
            }
            else
            {
                //数式リストの指定位置に挿入する
                InsertFormula(((this.formulas.Count == this.ActiveFormula) ? this.ActiveFormula : this.ActiveFormula + 1), this.F);
                this.ActiveFormula = this.ActiveFormula + 1;
            }

            bc.EqualChk();
        }
        /// <summary>
        /// 全消去
        /// </summary>
        public void AllClear()
        {
            // Clearing the list and resetting the index to 0 leaves SaveFormula on its empty-list
            // branch for the next save. The undo history is dropped as well.
            this.formulas.Clear();
            this.ActiveFormula = 0;
            this.undoBuf.Clear();
            // _fl may not be linked yet here, so the list is redrawn only when it exists.
            if (_fl != null)
                _fl.DispFormulaList();
            this._du.Clear();
        }
        /// <summary>
        /// 式を消去
        /// </summary>
        public void Clear(object dummy)
        {
            // Only the displayed formula is cleared; the stored list, the index and the undo
            // buffer are left as they are.
            this._du.Clear();
        }

        /// <summary>
        /// 数式一覧での選択状態
        /// </summary>
        public IList SelectedFormulas { get { return _fl.FormulaListView.SelectedItems; } }

        /// <summary>一つ前の数式へ移動</summary>
        public void MovePrevFormula()
        {
            // Does nothing at the first formula. With unsaved edits the step back happens only in
            // the MovePrevFormula_2 callback, after the user answers.
            if (this.ActiveFormula > 0)
            {
                if (this.isEdited)
                {
                    List<MessageContnt> contents = new List<MessageContnt>();
                    MessageContnt mc = new MessageContnt();
                    mc.Text = MultiLingual.msg_21;
                    mc.FontSize = 20;
                    mc.TextAlignment = HorizontalAlignment.Center;
                    mc.LineSpacing = 24;
                    contents.Add(mc);
                    this.MessageBox(contents, MovePrevFormula_2, MultiLingual.msg_06, MultiLingual.msg_07);
                }
                else
                {
                    _mw.AnimationNextFormula_1(false, _mw.PrevFormulaByFormulaIndex);
                }
            }
        }

        /// <summary>一つ前の数式へ移動メッセージ後</summary>
        private void MovePrevFormula_2(MessageBoxResult ret)
        {
            // Yes saves the formula; any other answer discards the edits by clearing isEdited. The
            // animation runs in both cases.
            if (ret == MessageBoxResult.Yes)
            {
                this.SaveFormula();
            }
            else
                this.isEdited = false;

            _mw.AnimationNextFormula_1(false, _mw.PrevFormulaByFormulaIndex);
        }

        /// <summary>一つ後の数式へ移動</summary>
        public void MoveNextFormula()
        {
            // Moving past the last formula starts a new one instead of moving, as the New key does:
            // the formula left is saved and its undo steps are dropped.
            if (this.ActiveFormula == this.formulas.Count - 1)
            {
                this.SaveFormula();
                this.NewFormula();
                this.undoBuf.Clear();
            }
            else if (this.ActiveFormula < this.formulas.Count - 1)
            {
                if (this.isEdited)
                {
                    List<MessageContnt> contents = new List<MessageContnt>();
                    MessageContnt mc = new MessageContnt();
                    mc.Text = MultiLingual.msg_21;
                    mc.FontSize = 20;
                    mc.TextAlignment = HorizontalAlignment.Center;
                    mc.LineSpacing = 24;
                    contents.Add(mc);
                    this.MessageBox(contents, MoveNextFormula_2, MultiLingual.msg_06, MultiLingual.msg_07);
                }
                else
                {
                    _mw.AnimationNextFormula_1(true, _mw.NextFormulaByFormulaIndex);
                }
            }
        }
        /// <summary>一つ後の数式へ移動前のメッセージ後</summary>
        private void MoveNextFormula_2(MessageBoxResult ret)
        {
            // Same choice as MovePrevFormula_2: save on Yes, otherwise drop the edited flag, then
            // step forward.
            if (ret == MessageBoxResult.Yes)
            {
                this.SaveFormula();
            }
            else
                this.isEdited = false;

             _mw.AnimationNextFormula_1(true, _mw.NextFormulaByFormulaIndex);
        }

        /// <summary>
        /// 下がる
        /// </summary>
        public void Du_MoveBack(FrameworkElement fe)
        {
            // Both directions call the display unit's MoveNext and differ only in the direction
            // string passed to it.
            _du.MoveNext(fe, "Back");
        }

        /// <summary>
        /// 上がる
        /// </summary>
        public void Du_MoveNext(FrameworkElement fe)
        {
            _du.MoveNext(fe, "Next");
        }

        /// <summary>
        /// MathML文字列から数式を作成する
        /// </summary>
        public bool DispMathMlString(string MathML)
        {
            XmlDocument xmlDoc = new XmlDocument();
            using (System.IO.StringReader reader = new System.IO.StringReader(MathML))
            {
                // Only malformed XML makes the method return false. Any parse exception is
                // swallowed here.
                try
                {
                    xmlDoc.Load(reader);
                }
                catch
                {
                    return false;
                }
            }

            XmlElement docEl = xmlDoc.DocumentElement;

            iBox f = new iBox();

            // The parsed tree is built into a fresh iBox, which replaces F. It is neither saved to
            // the list nor marked as edited.
            ml.BuildFormulaStructuer(f, docEl);

            this.F = f;

            return true;
        }

        /// <summary>
        /// メイン画面にフォーカスを移す
        /// </summary>
        public void Mw_Forcus() { _mw.Focus(); }

        /// <summary>
        /// 本体ウィンドウの左上を原点にした座標を取得
        /// </summary>
        public Point GetPosFromBaseGrid(MouseButtonEventArgs e)
        {
            // Positions are relative to the main window's BaseGrid, so points from different
            // controls can be compared.
            return e.GetPosition(_mw.BaseGrid);
        }

        /// <summary>
        /// 指定UIElementから本体ウィンドウの左上を原点にした座標を取得
        /// </summary>
        public Point GetTranslatePointFormBaseGrid(UIElement uie, Point p)
        {
            return uie.TranslatePoint(p, _mw.BaseGrid);
        }

        /// <summary>
        /// CSVファイルをロードする
        /// </summary>
        public ArrayList LoadCSV_vm(string csvFileName)
        {
            return ot.LoadCSV(csvFileName);
        }

        public bool IsFirstBoot { get; set; }
        /// <summary>
        /// 設定ファイルを読み込む。
        /// </summary>
        public void LoadSettings_vm()
        {
            ot.LoadSettings();
            // The settings dialog opens only when IsFirstBoot is true after loading. ShowDialog is
            // modal and blocks until the dialog closes.
            if (IsFirstBoot)
            {
                Settings settings = new Settings(this);
                settings.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                settings.ShowDialog();
            }
        }

        /// <summary>
        /// ピン留めフラグ
        /// </summary>
        public bool Pined
        {
            get
            {
                return _pined;
            }
            set
            {
                // The window is notified on every assignment, even of the same value, unlike mode.
                _pined = value;
                _mw.PinedChaged();
            }
        }

        /// <summary>
        /// アセンブリ名
        /// </summary>
        public string aName { get; set; }
        /// <summary>
        /// ジェスチャータイプ
        /// </summary>
        public string gestureType { get; set; }

        private string _vsNum = string.Empty;
        public string vsNum
        {
            get
            {
                return _vsNum;
            }
            set
            {
                _vsNum = value;
                // Every change of vsNum recomputes appNo from the new value and the assembly name.
                appNo = lic.EcString(_vsNum, aName);
            }
        }

        private string _licKey = string.Empty;
        public string licKey
        {
            get
            {
                return _licKey;
            }
            set
            {
                _licKey = value;
                // A paid edition is accepted without looking at the key. Otherwise LicChk becomes
                // true only when the key decodes, with the current vsNum, to aName, so vsNum
                // should already be set. This setter only ever sets LicChk to true.
                if (this.edition == CmnValue.Edition.Payed)
                    this.LicChk = true;
                else if (aName == lic.DcString(_licKey, vsNum))
                    LicChk = true;
            }
        }
        /// <summary>
        /// アプリケーションナンバー
        /// </summary>
        public string appNo { get; set; }
        /// <summary>
        /// 利用開始後の日数
        /// </summary>
        public double daysUsed { get; set; }

        /// <summary>ライセンスの種別</summary>
        public CmnValue.Edition edition { get; set; }
        /// <summary>ライセンス認証するかどうか</summary>
        public bool licTest { get; set; }

        private string _culture = string.Empty;
        public string culture
        {
            get
            {
                return _culture;
            }
            set
            {
                _culture = value;
                // Every assignment reruns CultureChaged, even when the value is unchanged.
                CultureChaged();
            }
        }
        /// <summary>
        /// 言語変更の時の処理
        /// </summary>
        private void CultureChaged()
        {
            // Only the exact name "ja-JP" selects language 0. Any other value, including the empty
            // default, selects 1.
            if (_culture == "ja-JP")
                MultiLingual.LangNo = 0;
            else
                MultiLingual.LangNo = 1;

            // Culture can be assigned before the window or function selector is ready. The labels
            // and title are refreshed only when _mw exists, and the function list reloads only
            // once the selector is loaded.
            if (_mw != null)
            {
                _mw.lblUnit.Content = MultiLingual.lblUnit;
                // The title is orgTitle plus a licence suffix; a null orgTitle concatenates as
                // empty.
                _mw.TextBlock_Title.Text = orgTitle + GetTextAddTitle();
                if (_funcSel != null)
                {
                    if (_funcSel.IsLoaded)
                    {
                        _funcSel.ReLoadFunctions();
                    }
                }
            }
        }
        public string orgTitle { get; set; }
        public string GetTextAddTitle()
        {
            string ret = "";
            // A licensed copy gets ".". Otherwise the days left are 30 minus the whole days used:
            // daysUsed 12.7 truncates to 12, giving 18, and a Trial shows that count in the
            // current language.
            if (!this.LicChk)
            {
                int leftDay = 30 - (int)this.daysUsed;
                if (leftDay > 0)
                {
                    switch (this.edition)
                    {
                        case CmnValue.Edition.Trial:
                            if (_culture == "ja-JP")
                                ret = " trial 残り" + leftDay.ToString() + "日";
                            else
                                ret = "trial " + leftDay.ToString() + "days left";
                            break;
                        default:
                            ret = "..";
                            break;
                    }
                }
                else
                {
                    // Once 30 or more whole days have been used, a Trial shows " Free" and other
                    // editions show "_".
                    switch (this.edition)
                    {
                        case CmnValue.Edition.Trial:
                            ret = " Free";
                            break;
                        default:
                            ret = "_";
                            break;
                    }
                }
            }
            else
                ret = ".";
            return ret;
        }

        /// <summary>
        /// Callback that receives the user's answer from a message shown through MessageBox.
        /// </summary>
        public delegate void AftMsg(MessageBoxResult ret);

        public void MessageBox(List<MessageContnt> contents, AftMsg aftMsg, string strYes, string strNo)
        {
            // The window receives the contents and callback first. Switching to Message mode
            // afterwards calls ModeChaged only if the mode actually changed.
            _mw.SetMessage(contents, aftMsg, strYes, strNo);
            this.mode = MainWindow.Mode.Message;
        }
    }
}
