/*
 * Wraps one Confluent producer, built from the first configured producer entry, with the JSON
 * value serializer, and construction fails when no entry exists. ProduceAsync sends a single
 * message and awaits its delivery report.
 */
using Confluent.Kafka;
using Microsoft.Extensions.Options;
using Sellerix.MB.Kafka.Configuration;
using Sellerix.MB.Kafka.Interfaces;
using Sellerix.MB.Kafka.Serialization;

namespace Sellerix.MB.Kafka.Producer;

public class KafkaProducer<TKey, TValue> : IKafkaProducer<TKey, TValue>, IDisposable where TValue : class
{
    private readonly IProducer<TKey, TValue> _producer;
    private bool _disposed;

    public KafkaProducer(
        IOptionsMonitor<ProducersConfig> producerConfig)
    {
        var options = producerConfig.CurrentValue?.Producers?.FirstOrDefault();
        if (options == null)
            throw new InvalidOperationException("Could you please set up Kafka Producer config section in configuration file");

        // Only the value serializer is set, so keys use the client library's built-in serializers.
        _producer = new ProducerBuilder<TKey, TValue>(options)
            .SetValueSerializer(new KafkaSerializer<TValue>())
            .Build();
    }

    public async Task<DeliveryResult<TKey, TValue>> ProduceAsync(string topic, TKey key, TValue value,
        CancellationToken stoppingToken = default) =>
         await _producer.ProduceAsync(topic, new Message<TKey, TValue> { Key = key, Value = value }, stoppingToken);


    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Flush waits for queued messages before the producer is disposed, so pending sends finish
    /// first. The finalizer path passes false and skips both steps, touching no managed objects.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
            return;
        if (disposing)
        {
            _producer.Flush();
            _producer.Dispose();
        }

        _disposed = true;
    }

    ~KafkaProducer()
    {
        Dispose(false);
    }
}
