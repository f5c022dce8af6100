/*
 * Keeps a stack of logging scopes for each async flow as a linked list. Push makes a new scope
 * current, with the previous current scope as its parent. Disposing the returned handle moves
 * Current back one level. The stack lives in an AsyncLocal, so scopes pushed in one async flow
 * stay hidden from unrelated flows.
 */
namespace Renmelor.Agent.Log.AspNetCore
{
    using System;
    using System.Threading;

    internal class RenmelorLogScope
    {
        /// <summary>
        /// An AsyncLocal value follows the flow that set it into its awaits and child tasks.
        /// </summary>
        private static readonly AsyncLocal<RenmelorLogScope> Instance = new AsyncLocal<RenmelorLogScope>();

        internal RenmelorLogScope(string categoryName, object state)
        {
            CategoryName = categoryName;
            State = state;
        }

        public string CategoryName { get; }

        public object State { get; }

        public RenmelorLogScope Parent { get; private set; }

        public static RenmelorLogScope Current
        {
            get => Instance.Value;
            set => Instance.Value = value;
        }

        public static IDisposable Push(string name, object state)
        {
            var parent = Current;
            Current = new RenmelorLogScope(name, state)
            {
                Parent = parent
            };
            return new DisposableScope();
        }

        public override string ToString()
        {
            return State?.ToString();
        }

        private class DisposableScope : IDisposable
        {
            private bool _isDisposed = false;

            public void Dispose()
            {
                // The guard makes a repeated Dispose do nothing, so each handle pops at most once.
                if (!_isDisposed)
                {
                    Current = Current.Parent;
                    _isDisposed = true;
                }
            }
        }
    }
}
