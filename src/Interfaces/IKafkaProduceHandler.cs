/*
 * Handler variant whose HandleAsync produces a message and returns its delivery result, hiding the
 * plain Task version.
 */
using Confluent.Kafka;

namespace Sellerix.MB.Kafka.Interfaces;

public interface IKafkaProduceHandler<TKey, TValue> : IKafkaHandler<TKey, TValue>
{
    new Task<DeliveryResult<TKey, TValue>> HandleAsync(TKey key, TValue value, CancellationToken cancellationToken = default);
}
