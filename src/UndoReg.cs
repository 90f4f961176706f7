namespace SikiRaku
{
    /// <summary>
    /// Registration of one edit for the undo buffer.
    /// </summary>
    public class UndoReg
    {
        /// <summary>An edit action; it takes one argument.</summary>
        public delegate void func(object o);

        /// <summary>
        /// One edit: the formula as it was before the edit and as it is after the edit ran. Both
        /// are kept as copies, because later edits change the displayed formula in place.
        /// </summary>
        public class AddCmd
        {
            private MainWindow_vm _vm;
            private func _action;
            private object _argument;
            private iBox _before;
            private iBox _after;

            public AddCmd(MainWindow_vm vm, iBox f, func action, object argument)
            {
                _vm = vm;
                _before = f.Clone();
                _action = action;
                _argument = argument;
            }

            /// <summary>Runs the edit and keeps the formula as it is then; the action may replace the formula.</summary>
            public void Do()
            {
                _action(_argument);
                _after = _vm.F.Clone();
            }

            /// <summary>Shows a copy of the formula as it was before the edit.</summary>
            public void Undo()
            {
                _vm.UndoReplace(_before.Clone());
                _vm.isEdited = true;
            }

            /// <summary>Shows a copy of the formula as it was after the edit.</summary>
            public void Redo()
            {
                _vm.UndoReplace(_after.Clone());
                _vm.isEdited = true;
            }
        }
    }
}
