using Serilog;

namespace OBVATO.Cat.Core.Events;

/// <summary>
/// Delivers each published message to the subscribers that implement <see cref="IHandleAsync{T}"/>
/// for its type or a base type of it, in the order they subscribed. The handlers run on the
/// publishing thread and are awaited, so a message is handled before PublishMessage returns.
/// </summary>
public class EventAggregator : IEventAggregator
{
    private readonly ILogger logger;
    private readonly List<object> subscribers = [];
    private readonly object subscribersLock = new();

    public EventAggregator(ILogger logger)
    {
        this.logger = logger;
    }

    public void Subscribe(object subscriber)
    {
        lock (subscribersLock)
        {
            subscribers.Add(subscriber);
        }
    }

    public void Unsubscribe(object subscriber)
    {
        lock (subscribersLock)
        {
            subscribers.Remove(subscriber);
        }
    }

    /// <summary>
    /// A failing handler is logged and does not stop delivery to the others, nor the engine's work.
    /// </summary>
    public void PublishMessage(object message)
    {
        object[] current;
        lock (subscribersLock)
        {
            current = subscribers.ToArray();
        }

        foreach (object subscriber in current)
        {
            foreach (Type handlerType in subscriber.GetType().GetInterfaces()
                         .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IHandleAsync<>))
                         .Where(i => i.GenericTypeArguments[0].IsInstanceOfType(message)))
            {
                try
                {
                    var task = (Task?)handlerType.GetMethod(nameof(IHandleAsync<EventMessageBase>.HandleAsync))!
                        .Invoke(subscriber, [message]);
                    task?.GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    logger.Warning(ex, "A subscriber {subscriber} failed to handle the message {message}.", subscriber.GetType().Name, message.GetType().Name);
                }
            }
        }
    }
}
