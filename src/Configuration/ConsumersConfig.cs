/*
 * Holds the consumer client settings and the per-topic replay dates read from the Kafka section.
 */
using Confluent.Kafka;

namespace Sellerix.MB.Kafka.Configuration;

public class ConsumersConfig : BaseConfig
{
    public IEnumerable<ReConsume>? ReConsume { get; set; }

    public IEnumerable<ConsumerConfig>? Consumers { get; set; }
}
