/*
 * Holds the list of producer client settings, of which KafkaProducer uses only the first entry.
 */
using Confluent.Kafka;

namespace Sellerix.MB.Kafka.Configuration;

public class ProducersConfig : BaseConfig
{
    public IEnumerable<ProducerConfig>? Producers { get; set; }
}
