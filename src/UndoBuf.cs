using System;
using System.Collections.Generic;

namespace SikiRaku
{
    /// <summary>
    /// The undo buffer: the edits that can be undone, and those undone that can be redone.
    /// </summary>
    public class UndoBuf
    {
        private Stack<UndoReg.AddCmd> _undoList = new Stack<UndoReg.AddCmd>();
        private Stack<UndoReg.AddCmd> _redoList = new Stack<UndoReg.AddCmd>();

        public event EventHandler CanUndoChange;
        public event EventHandler CanRedoChange;

        public bool CanUndo { get { return _undoList.Count > 0; } }
        public bool CanRedo { get { return _redoList.Count > 0; } }

        /// <summary>
        /// Runs the edit and records it; what could be redone is dropped.
        /// </summary>
        public void Do(UndoReg.AddCmd cmd)
        {
            Change(() =>
            {
                cmd.Do();
                _undoList.Push(cmd);
                _redoList.Clear();
            });
        }

        public void Undo()
        {
            if (!CanUndo) return;
            Change(() =>
            {
                UndoReg.AddCmd cmd = _undoList.Pop();
                cmd.Undo();
                _redoList.Push(cmd);
            });
        }

        public void Redo()
        {
            if (!CanRedo) return;
            Change(() =>
            {
                UndoReg.AddCmd cmd = _redoList.Pop();
                cmd.Redo();
                _undoList.Push(cmd);
            });
        }

        public void Clear()
        {
            Change(() =>
            {
                _undoList.Clear();
                _redoList.Clear();
            });
        }

        /// <summary>
        /// Runs the change and raises CanUndoChange and CanRedoChange for the values it changed.
        /// </summary>
        private void Change(Action change)
        {
            bool canUndo = CanUndo;
            bool canRedo = CanRedo;
            change();
            if (canUndo != CanUndo && CanUndoChange != null) CanUndoChange(this, EventArgs.Empty);
            if (canRedo != CanRedo && CanRedoChange != null) CanRedoChange(this, EventArgs.Empty);
        }
    }
}
