/*
 * Contract for starting a consume loop on a group and topic, and for stopping it.
 */
namespace Sellerix.MB.Kafka.Interfaces;

public interface IKafkaConsumer<TKey, TValue> : IDisposable where TValue : class
{
    Task Consume(string groupId, string topic, CancellationToken stoppingToken = default);
    void Close();
}
