/*
 * Sends one keyed value to a named topic and returns the broker's delivery result.
 */
using Confluent.Kafka;

namespace Sellerix.MB.Kafka.Interfaces;

public interface IKafkaProducer<TKey, TValue> where TValue : class
{
    Task<DeliveryResult<TKey, TValue>> ProduceAsync(string topic, TKey key, TValue value,
        CancellationToken stoppingToken = default);
}
