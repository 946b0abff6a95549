using System.Collections.Generic;

namespace PrideVex
{
    /// <summary>
    /// Undo and redo over whole states. Bindings follow Current, CanUndo and CanRedo through
    /// PropertyChanged, since the manager object itself stays the same.
    /// </summary>
    public class BBUndoManager<T> : BBModelBase
    {
        readonly Stack<T> undoStates = new Stack<T>();
        readonly Stack<T> redoStates = new Stack<T>();
        T current;

        public BBUndoManager(T initial)
        {
            current = initial;
        }

        public T Current => current;
        public bool CanUndo => undoStates.Count > 0;
        public bool CanRedo => redoStates.Count > 0;

        /// <summary>
        /// Makes newState current; the state it replaces can be undone, and nothing is left to redo.
        /// </summary>
        public void CreateUndo(T newState)
        {
            undoStates.Push(current);
            redoStates.Clear();
            SetCurrent(newState);
        }

        public void Undo()
        {
            if (!CanUndo)
                return;
            redoStates.Push(current);
            SetCurrent(undoStates.Pop());
        }

        public void Redo()
        {
            if (!CanRedo)
                return;
            undoStates.Push(current);
            SetCurrent(redoStates.Pop());
        }

        void SetCurrent(T state)
        {
            current = state;
            OnPropertyChanged(nameof(Current));
            OnPropertyChanged(nameof(CanUndo));
            OnPropertyChanged(nameof(CanRedo));
        }
    }
}
