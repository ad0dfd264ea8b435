/*
 * Registers Kafka support. Both configuration models bind the same "Kafka" section. The producer
 * and consumer are registered as open generic singletons, so there is one instance for each
 * key/value type pair, shared by every user of that pair.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Sellerix.MB.Kafka.Configuration;
using Sellerix.MB.Kafka.Consumer;
using Sellerix.MB.Kafka.Interfaces;
using Sellerix.MB.Kafka.Producer;

namespace Sellerix.MB.Kafka;

public static class MBKafkaClientDI
{
    public static void AddKafka(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<ConsumersConfig>(configuration.GetSection(BaseConfig.SectionKey))
            .Configure<ProducersConfig>(configuration.GetSection(BaseConfig.SectionKey))
            .AddSingleton(typeof(IKafkaProducer<,>), typeof(KafkaProducer<,>))
            .AddSingleton(typeof(IKafkaConsumer<,>), typeof(KafkaConsumer<,>));
    }
}
