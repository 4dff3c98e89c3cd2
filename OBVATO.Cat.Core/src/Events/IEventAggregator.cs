namespace OBVATO.Cat.Core.Events;

/// <summary>
/// A broker between the engine and any subscriber that wants to be told what it has done. The engine publishes a
/// <see cref="EventMessageBase"/>; a subscriber receives the ones it handles.
/// </summary>
public interface IEventAggregator
{
    /// <summary>
    /// Registers <paramref name="subscriber"/> - which must implement <see cref="IHandleAsync{T}"/> for each event it wants - to receive those events
    /// until it is unsubscribed.
    /// </summary>
    void Subscribe(object subscriber);

    /// <summary>
    /// Stops sending <paramref name="subscriber"/> events.
    /// </summary>
    void Unsubscribe(object subscriber);

    /// <summary>
    /// Delivers <paramref name="message"/> to every subscriber that handles its type.
    /// </summary>
    void PublishMessage(object message);
}
