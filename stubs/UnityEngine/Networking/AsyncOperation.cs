// Stand-in for UnityEngine.AsyncOperation: an operation that finishes on a later frame and then
// raises completed.
using System;

namespace UnityEngine
{
    public class AsyncOperation
    {
        private readonly Action _finish;

        internal AsyncOperation(Action finish)
        {
            _finish = finish;
        }

        public event Action<AsyncOperation> completed;

        internal void Complete()
        {
            _finish();
            completed?.Invoke(this);
        }
    }
}
