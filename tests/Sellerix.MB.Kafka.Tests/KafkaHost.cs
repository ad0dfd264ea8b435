/*
 * Builds a host the way a caller would: AddKafka reads in-memory settings that point at one mock
 * broker shared by every test, and the host also holds an unbounded channel, a consume handler of
 * the test's choosing, a PaintConsumerService and a PaintProduceHandler for the same topic. The
 * consume handler writes each message it gets into the singleton channel, so a test produces
 * through the handler or the producer and then reads the channel to see what was consumed. The
 * extension methods reach the channel, the concrete consumer and the hosted service.
 */
using System.Threading.Channels;
using KafkaMockBroker;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Sellerix.MB.Kafka.Consumer;
using Sellerix.MB.Kafka.Consumer.Handlers;
using Sellerix.MB.Kafka.Interfaces;
using Sellerix.MB.Kafka.Producer.Handlers;
using Sellerix.MB.Kafka.Services;

namespace Sellerix.MB.Kafka.Tests;

public enum Shade { Light, DeepBlue, PaleGreen }

public class Paint
{
    public string? Name { get; set; }
    public Shade Shade { get; set; }
}

public class PaintProduceHandler : KafkaProduceBaseHandler<string, Paint>
{
    public PaintProduceHandler(IKafkaProducer<string, Paint> producer, string topic)
        : base(producer, NullLogger<KafkaProduceBaseHandler<string, Paint>>.Instance) => Topic = topic;

    /// <summary>
    /// The value the base handler sends when a caller passes null: no Name and Shade.PaleGreen.
    /// </summary>
    protected override Paint GetHandlerValue() => new() { Shade = Shade.PaleGreen };
}

public class RecordingHandler : KafkaConsumeBaseHandler<string, Paint>
{
    /// <summary>
    /// The host's singleton channel, so every scoped handler instance writes into the one reader
    /// that tests use.
    /// </summary>
    private readonly Channel<(string Key, Paint Value)> _received;

    public RecordingHandler(Channel<(string Key, Paint Value)> received, ILogger<KafkaConsumeBaseHandler<string, Paint>> logger)
        : base(logger) => _received = received;

    protected override async Task ProcessData(string key, Paint value, CancellationToken cancellationToken) =>
        await _received.Writer.WriteAsync((key, value), cancellationToken);
}

public class ThrowingHandler : RecordingHandler
{
    public ThrowingHandler(Channel<(string Key, Paint Value)> received, ILogger<KafkaConsumeBaseHandler<string, Paint>> logger)
        : base(received, logger)
    {
    }

    protected override async Task ProcessData(string key, Paint value, CancellationToken cancellationToken)
    {
        // The message is written to the channel before the throw, so a test knows the handler ran
        // before it waits for the consume loop to end.
        await base.ProcessData(key, value, cancellationToken);
        throw new InvalidOperationException("handler failed");
    }
}

public class PaintConsumerService : BaseConsumerService<string, Paint>
{
    public PaintConsumerService(IKafkaConsumer<string, Paint> consumer, string topic, string groupId)
        : base(consumer, NullLogger<BaseConsumerService<string, Paint>>.Instance)
    {
        Topic = topic;
        GroupId = groupId;
    }
}

/// <summary>
/// A caller's host over one mock broker for the whole run; each test takes its own topic and group.
/// </summary>
public static class KafkaHost
{
    /// <summary>
    /// Created once, the first time KafkaHost is used, and shared by every test in the run.
    /// </summary>
    public static readonly MockBroker Broker = new();

    public static TimeSpan Wait => TimeSpan.FromSeconds(30);

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so "paints" becomes "paints-" followed
    /// by those digits, different on every call.
    /// </summary>
    public static string NewName(string prefix) => $"{prefix}-{Guid.NewGuid():N}";

    /// <summary>
    /// Builds one producer entry and one consumer entry per group id, at the group's index:
    /// Settings("a", "b") sets Kafka:Consumers:0:GroupId to "a" and Kafka:Consumers:1:GroupId to
    /// "b". Earliest lets a new group read from the start of the topic, so messages produced before
    /// the consumer joins are not missed.
    /// </summary>
    public static Dictionary<string, string?> Settings(params string[] groupIds)
    {
        var settings = new Dictionary<string, string?> { ["Kafka:Producers:0:BootstrapServers"] = Broker.BootstrapServers };
        for (var i = 0; i < groupIds.Length; i++)
        {
            settings[$"Kafka:Consumers:{i}:BootstrapServers"] = Broker.BootstrapServers;
            settings[$"Kafka:Consumers:{i}:GroupId"] = groupIds[i];
            settings[$"Kafka:Consumers:{i}:AutoOffsetReset"] = "Earliest";
            settings[$"Kafka:Consumers:{i}:AllowAutoCreateTopics"] = "true";
        }
        return settings;
    }

    public static IHost Build(string topic, string groupId, Dictionary<string, string?> settings, Type handler)
    {
        // An empty builder adds no default configuration sources, so only the in-memory settings
        // below reach AddKafka.
        var builder = Host.CreateEmptyApplicationBuilder(null);
        builder.Configuration.AddInMemoryCollection(settings);
        builder.Services.AddLogging();
        builder.Services.AddKafka(builder.Configuration);
        builder.Services.AddSingleton(Channel.CreateUnbounded<(string Key, Paint Value)>());
        // The handler type comes from the test, such as RecordingHandler or ThrowingHandler.
        builder.Services.AddScoped(typeof(IKafkaHandler<string, Paint>), handler);
        // A factory is needed because the service takes topic and group strings that the container
        // cannot supply.
        builder.Services.AddHostedService(sp => new PaintConsumerService(sp.GetRequiredService<IKafkaConsumer<string, Paint>>(), topic, groupId));
        builder.Services.AddSingleton(sp => new PaintProduceHandler(sp.GetRequiredService<IKafkaProducer<string, Paint>>(), topic));
        return builder.Build();
    }

    public static ChannelReader<(string Key, Paint Value)> Received(this IHost host) =>
        host.Services.GetRequiredService<Channel<(string Key, Paint Value)>>().Reader;

    public static KafkaConsumer<string, Paint> Consumer(this IHost host) =>
        (KafkaConsumer<string, Paint>)host.Services.GetRequiredService<IKafkaConsumer<string, Paint>>();

    /// <summary>
    /// Single assumes the host registers exactly one PaintConsumerService, which Build does.
    /// </summary>
    public static PaintConsumerService ConsumerService(this IHost host) =>
        host.Services.GetServices<IHostedService>().OfType<PaintConsumerService>().Single();
}
