/*
 * Receives the key and value of one message, and the consume loop awaits it for each message.
 */
namespace Sellerix.MB.Kafka.Interfaces;

public interface IKafkaHandler<TKey, TValue>
{
    Task HandleAsync(TKey key, TValue value, CancellationToken cancellationToken = default);
}
