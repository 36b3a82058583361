/*
 * Generic event argument that carries one value, set in the constructor and read-only afterwards.
 */
using System;

namespace Resto.Front.Api.FoodCardPlugin
{
    [Serializable]
    public class EventArgs<TValue> : EventArgs
    {
        public EventArgs(TValue value)
        {
            Value = value;
        }

        public TValue Value { get; private set; }
    }
}
