using GTA;

namespace InteractV.LLM
{
    /// <summary>
    /// Tempo de interpretação das ações do <see cref="ActionSpec"/> (fila no tick do jogo).
    /// </summary>
    public class ActionExecutor
    {
        /// <summary>
        /// The queue holds only actions after the current one; the current action is kept apart in
        /// _current.
        /// </summary>
        private System.Collections.Generic.Queue<ActionSpec> _queue = new System.Collections.Generic.Queue<ActionSpec>();
        private ActionSpec _current;
        private int _nextRunTime;
        private bool _isExecuting;

        public bool IsExecuting => _isExecuting;
        public string CurrentActionName => _current?.Action ?? Localization.StringTable.Ku();

        public void LoadActions(System.Collections.Generic.List<ActionSpec> actions)
        {
            // Replaces any previous queue outright, so a new load drops unfinished actions. A null
            // list throws here.
            _queue = new System.Collections.Generic.Queue<ActionSpec>(actions);
            _isExecuting = _queue.Count > 0;
            _current = _isExecuting ? _queue.Dequeue() : null;
            // Zero marks "not started", so the next Tick returns the first action at once.
            _nextRunTime = 0;
        }

        /// <summary>
        /// Chamado a cada tick. Retorna a ação atual se for hora de executá-la.
        /// O tratador de ações chama esse método para saber o que fazer agora.
        /// </summary>
        public ActionSpec Tick(int currentTime)
        {
            if (!_isExecuting || _current == null) return null;

            // The first call after a load hands the first action out without waiting. After that
            // the wait is measured from the last hand-out, so an action with DelayMs 500 that
            // follows one returned at 1000 is returned at 1500 or later.
            if (_nextRunTime == 0 || currentTime - _nextRunTime >= _current.DelayMs)
            {
                var act = _current;
                if (_queue.Count > 0)
                {
                    _current = _queue.Dequeue();
                }
                else
                {
                    _current = null;
                    _isExecuting = false;
                }
                // The next action's delay counts from this tick.
                _nextRunTime = currentTime;
                return act;
            }

            return null; // Ainda aguardando o atraso da ação
        }

        public void Cancel()
        {
            _queue.Clear();
            _current = null;
            _isExecuting = false;
        }

        /// <summary>
        /// Counts the current action too, so a freshly loaded list of 3 reports 3.
        /// </summary>
        public int RemainingActions => _queue.Count + (_current != null ? 1 : 0);
    }
}
