/*
 * Base producer handler. HandleAsync fills in a missing value from the subclass's GetHandlerValue,
 * logs it, and sends it through IKafkaProducer to the Topic that a subclass sets. The explicit
 * IKafkaHandler implementation forwards to the same method, so callers holding it as a plain
 * handler also produce a message but discard the delivery result.
 */
using Confluent.Kafka;
using Microsoft.Extensions.Logging;
using Sellerix.MB.Kafka.Interfaces;

namespace Sellerix.MB.Kafka.Producer.Handlers;

public abstract class KafkaProduceBaseHandler<TKey, TValue> : IKafkaProduceHandler<TKey, TValue> where TValue : class
{
    public KafkaProduceBaseHandler(
        IKafkaProducer<TKey, TValue> producer,
        ILogger<KafkaProduceBaseHandler<TKey, TValue>> logger)
    {
        _producer = producer;
        _logger = logger;
    }

    protected string Topic { get; set; } = null!;
    private readonly IKafkaProducer<TKey, TValue> _producer;
    protected readonly ILogger<KafkaProduceBaseHandler<TKey, TValue>> _logger;

    public virtual async Task<DeliveryResult<TKey, TValue>> HandleAsync(TKey key, TValue value = null!,
        CancellationToken cancellationToken = default)
    {
        // A null value, which is also the default, is replaced, so GetHandlerValue supplies the
        // payload when a caller passes only a key.
        value ??= GetHandlerValue();

        _logger.LogInformation("Produce {0} topic message with the below data\n: {1}", typeof(TValue).Name, value);

        return await _producer.ProduceAsync(Topic, key, value, cancellationToken);
    }

    async Task IKafkaHandler<TKey, TValue>.HandleAsync(TKey key, TValue value, CancellationToken cancellationToken) =>
        await HandleAsync(key, value, cancellationToken);

    protected abstract TValue GetHandlerValue();
}
