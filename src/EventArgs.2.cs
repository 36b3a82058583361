/*
 * Generic event arguments that carry one read-only value, used for the order events the watcher
 * raises.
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

        public TValue Value { get; }
    }
}
