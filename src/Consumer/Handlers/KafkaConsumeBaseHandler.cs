/*
 * Base consumer handler whose HandleAsync logs the message type name and value, then passes the
 * key, value and token to the subclass's ProcessData. KafkaConsumer calls HandleAsync once for
 * each consumed message.
 */
using Microsoft.Extensions.Logging;
using Sellerix.MB.Kafka.Interfaces;

namespace Sellerix.MB.Kafka.Consumer.Handlers;

public abstract class KafkaConsumeBaseHandler<TKey, TValue> : IKafkaHandler<TKey, TValue> where TValue : class
{
    public KafkaConsumeBaseHandler(
        ILogger<KafkaConsumeBaseHandler<TKey, TValue>> logger)
    {
        _logger = logger;
    }

    protected readonly ILogger<KafkaConsumeBaseHandler<TKey, TValue>> _logger;

    public virtual async Task HandleAsync(TKey key, TValue value, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Consuming {0} topic message with the below data\n: {1}", typeof(TValue).Name, value);
        await ProcessData(key, value, cancellationToken);
    }

    /// <summary>
    /// The consume loop awaits the handler, so with the base HandleAsync the next message is read
    /// only after this task completes.
    /// </summary>
    protected abstract Task ProcessData(TKey key, TValue value, CancellationToken cancellationToken);
}
