using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SikiRaku
{
    /// <summary>
    /// FormulaList.xaml の相互作用ロジック
    /// The list of formulas. Each entry is a picture of a copy of the formula, so entries take no
    /// input; MainWindow places the window each time it is shown.
    /// </summary>
    public partial class FormulaList : Window
    {
        MainWindow_vm _vm;

        public FormulaList(MainWindow mw, MainWindow_vm vm, bool startWithCtrl)
        {
            InitializeComponent();
            _vm = vm;
        }

        /// <summary>
        /// The index of the active formula. Setting another index than the view model's makes that
        /// formula active and shows a copy of it; the view model's own change (it calls back here
        /// with its new index) shows the list's entry itself.
        /// </summary>
        public int ActiveFormulaIndex
        {
            get { return _vm.ActiveFormula; }
            set
            {
                if (value != _vm.ActiveFormula)
                {
                    _vm.ActiveFormula = value;
                    _vm.F = _vm.formulas[value].Clone();
                }
                else if (value < _vm.formulas.Count)
                    _vm.F = _vm.formulas[value];
                FormulaListView.SelectedIndex = value;
            }
        }

        /// <summary>
        /// Refills the list from the view model's formulas and marks the active one.
        /// </summary>
        public void DispFormulaList()
        {
            FormulaListView.Items.Clear();
            foreach (iBox f in _vm.formulas)
            {
                FormulaListView.Items.Add(new Image { Source = f.DrawCopy(), Stretch = System.Windows.Media.Stretch.None });
            }
            FormulaListView.SelectedIndex = _vm.ActiveFormula;
        }

        /// <summary>
        /// Selects entry i and scrolls it into view.
        /// </summary>
        public void ForcusFormula(int i)
        {
            FormulaListView.SelectedIndex = i;
            FormulaListView.ScrollIntoView(FormulaListView.SelectedItem);
        }

        private void FormulaListView_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The click has already selected the entry; the formula left is saved first (which
            // redraws the list and resets the selection) and its undo steps are dropped.
            int index = FormulaListView.SelectedIndex;
            if (index > -1 && index != _vm.ActiveFormula)
            {
                _vm.SaveFormula();
                _vm.undoBuf.Clear();
                ActiveFormulaIndex = index;
            }
        }
    }
}
