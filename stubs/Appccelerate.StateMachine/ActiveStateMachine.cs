// Stand-in for the Appccelerate.StateMachine package (not served here): a small active state
// machine with only the members FirmwareUpgrader calls. Events run in order on the machine's own
// worker thread; an event with no transition in the current state is ignored; an exception in an
// action raises TransitionExceptionThrown and the machine goes on.
using System;
using System.Collections.Generic;
using System.Threading;
using Appccelerate.StateMachine.Machine.Events;

namespace Appccelerate.StateMachine
{
    public class ActiveStateMachine<TState, TEvent>
    {
        internal class Transition
        {
            public bool HasTarget;
            public TState Target;
            public Action<object> Action;
        }

        private readonly Dictionary<TState, Dictionary<TEvent, Transition>> _transitions = new Dictionary<TState, Dictionary<TEvent, Transition>>();
        private readonly Queue<KeyValuePair<TEvent, object>> _events = new Queue<KeyValuePair<TEvent, object>>();
        private TState _current;

        public event EventHandler<TransitionExceptionEventArgs<TState, TEvent>> TransitionExceptionThrown;

        public bool IsRunning { get; private set; }

        public Syntax In(TState state)
        {
            if (!_transitions.ContainsKey(state))
            {
                _transitions[state] = new Dictionary<TEvent, Transition>();
            }
            return new Syntax(_transitions[state]);
        }

        public void Initialize(TState initialState)
        {
            _current = initialState;
        }

        public void Start()
        {
            lock (_events)
            {
                if (IsRunning)
                {
                    return;
                }
                IsRunning = true;
            }
            new Thread(Run) { IsBackground = true, Name = "ActiveStateMachine" }.Start();
        }

        /// <summary>
        /// Events still queued stay queued; may be called from inside an action.
        /// </summary>
        public void Stop()
        {
            lock (_events)
            {
                IsRunning = false;
                Monitor.PulseAll(_events);
            }
        }

        public void Fire(TEvent eventId)
        {
            Fire(eventId, null);
        }

        public void Fire(TEvent eventId, object argument)
        {
            lock (_events)
            {
                _events.Enqueue(new KeyValuePair<TEvent, object>(eventId, argument));
                Monitor.PulseAll(_events);
            }
        }

        private void Run()
        {
            while (true)
            {
                KeyValuePair<TEvent, object> next;
                lock (_events)
                {
                    while (IsRunning && _events.Count == 0)
                    {
                        Monitor.Wait(_events);
                    }
                    if (!IsRunning)
                    {
                        return;
                    }
                    next = _events.Dequeue();
                }

                Dictionary<TEvent, Transition> ofState;
                Transition transition;
                // An event with no transition is dropped here without notice. Appccelerate's
                // machine raises its TransitionDeclined event in that case.
                if (!_transitions.TryGetValue(_current, out ofState) || !ofState.TryGetValue(next.Key, out transition))
                {
                    continue;
                }
                try
                {
                    if (transition.HasTarget)
                    {
                        _current = transition.Target;
                    }
                    transition.Action?.Invoke(next.Value);
                }
                catch (Exception ex)
                {
                    TransitionExceptionThrown?.Invoke(this, new TransitionExceptionEventArgs<TState, TEvent>(ex));
                }
            }
        }

        public class Syntax
        {
            private readonly Dictionary<TEvent, Transition> _ofState;
            private Transition _transition;

            internal Syntax(Dictionary<TEvent, Transition> ofState)
            {
                _ofState = ofState;
            }

            public Syntax On(TEvent eventId)
            {
                _transition = new Transition();
                _ofState[eventId] = _transition;
                return this;
            }

            public Syntax Goto(TState target)
            {
                _transition.HasTarget = true;
                _transition.Target = target;
                return this;
            }

            public Syntax Execute(Action action)
            {
                _transition.Action = argument => action();
                return this;
            }

            public Syntax Execute<T>(Action<T> action)
            {
                _transition.Action = argument => action((T)argument);
                return this;
            }
        }
    }
}

namespace Appccelerate.StateMachine.Machine.Events
{
    public class TransitionExceptionEventArgs<TState, TEvent> : EventArgs
    {
        public TransitionExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }
}
