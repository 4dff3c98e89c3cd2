namespace OBVATO.Cat.Core.Events;

/// <summary>
/// Implemented by a subscriber of <typeparamref name="T"/>, which <see cref="IEventAggregator"/> delivers the engine's events to.
/// </summary>
public interface IHandleAsync<T> where T : EventMessageBase
{
    /// <summary>
    /// Runs when an instance of <typeparamref name="T"/> is published.
    /// </summary>
    Task HandleAsync(T message);
}
