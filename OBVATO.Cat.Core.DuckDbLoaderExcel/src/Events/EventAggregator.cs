/*
 * Keeps handlers per event type and, on publish, calls each one synchronously in the order it
 * subscribed.
 */
using System;
using System.Collections.Generic;

namespace OBVATO.Cat.Core.DuckDbLoaderExcel.Events;

public class EventAggregator
{
    private readonly Dictionary<Type, List<Action<object>>> _eventHandlers = new();

    public void Subscribe<TEvent>(Action<TEvent> handler)
    {
        if (!_eventHandlers.ContainsKey(typeof(TEvent)))
        {
            _eventHandlers[typeof(TEvent)] = new List<Action<object>>();
        }
        // The typed handler is wrapped in an untyped one so every type can share one list; the
        // cast holds because Publish looks up the event's own type.
        _eventHandlers[typeof(TEvent)].Add(e => handler((TEvent)e));
    }

    public void Publish<TEvent>(TEvent eventToPublish)
    {
        // The lookup uses the runtime type, so handlers subscribed to a base type or interface are
        // not called; a null event throws here.
        if (_eventHandlers.ContainsKey(eventToPublish.GetType()))
        {
            foreach ( var handler in _eventHandlers[ eventToPublish.GetType( ) ] )
            {
                handler ( eventToPublish );
            }
        }
    }
}
