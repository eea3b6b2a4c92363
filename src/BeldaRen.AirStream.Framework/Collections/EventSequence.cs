using System;
using System.Collections.Generic;

namespace BeldaRen.AirStream.Framework.Collections
{
    /// <summary>
    /// Runs actions in the order of their sequence numbers, starting at 0: an action that arrives early is held
    /// until those before it have run.
    /// </summary>
    public class EventSequence
    {
        private readonly SortedDictionary<int, Action> _pending = new SortedDictionary<int, Action>();
        private int _next;

        public void AddAndExecute(int sequenceNumber, Action action)
        {
            lock (_pending)
            {
                // A repeated sequence number replaces the action still waiting under it.
                _pending[sequenceNumber] = action;
                Action ready;

                while (_pending.TryGetValue(_next, out ready))
                {
                    _pending.Remove(_next);
                    // _next moves on before the action runs, so an action that throws still lets
                    // later numbers run on the next call.
                    _next++;
                    ready();
                }
            }
        }
    }
}
