/*
 * Carries one value of any type to event handlers; only the constructor sets it.
 */
using System;

namespace Calmezo.Connector
{
    public class ValueEventArgs<T> : EventArgs
    {
        public ValueEventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; private set; }
    }
}
