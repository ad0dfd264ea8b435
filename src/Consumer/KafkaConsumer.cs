/*
 * Runs a Kafka consume loop for one key/value type pair. Consume resolves a handler from a new DI
 * scope and picks a consumer configuration by group id. It then builds a consumer with the JSON
 * value deserializer and an admin client that shares the consumer's handle, and runs
 * StartConsumerLoop on a pool task until cancellation or a loop-ending error. The loop either
 * subscribes to the topic or, when ReConsume lists a date for that topic, assigns partitions at
 * the offsets GetTopicPartitionsOffsets finds for that date. Close and Dispose release the clients
 * built by the last Consume call.
 */
using Confluent.Kafka;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Sellerix.EnumerableExtensions;
using Sellerix.MB.Kafka.Configuration;
using Sellerix.MB.Kafka.Interfaces;
using Sellerix.MB.Kafka.Serialization;

namespace Sellerix.MB.Kafka.Consumer;

/// <summary>
/// Consume stores the group, topic and clients in fields. Because the instance is shared
/// per type pair, a second Consume call replaces them, so each loop runs on the values of its own call.
/// </summary>
public class KafkaConsumer<TKey, TValue> : IKafkaConsumer<TKey, TValue> where TValue : class
{
    private readonly ConsumersConfig _consumersConfig;
    private IConsumer<TKey, TValue>? _consumer;
    private IAdminClient? _adminClient;
    private string _topic = null!;
    private string? _groupId;
    private readonly ILogger<KafkaConsumer<TKey, TValue>> _logger;
    private readonly IServiceScopeFactory _serviceScopeFactory;

    private static TimeSpan OffsetsForTimesTimeout => TimeSpan.FromSeconds(5);

    private static TimeSpan GetMetadataTimeout => TimeSpan.FromSeconds(20);


    public KafkaConsumer(
        IOptionsMonitor<ConsumersConfig> consumersConfig,
        IServiceScopeFactory serviceScopeFactory,
        ILogger<KafkaConsumer<TKey, TValue>> logger)
    {
        // Only the options value current at construction is kept and used by every later Consume
        // call.
        _consumersConfig = consumersConfig.CurrentValue ?? throw new ArgumentNullException(nameof(consumersConfig));
        _serviceScopeFactory = serviceScopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// Exposes the configuration chosen by the last Consume call, including a copied one with a
    /// generated group id.
    /// </summary>
    public ConsumerConfig? ConsumerConfig { get; private set; }

    public async Task Consume(string groupId, string topic, CancellationToken stoppingToken = default)
    {
        // The scope, and with it the handler, lives until the consume loop ends, because Consume
        // awaits the loop before the using block disposes the scope.
        using var scope = _serviceScopeFactory.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<IKafkaHandler<TKey, TValue>>();
        _groupId = groupId;
        // The match is a lower-cased substring test, so groupId "orders" matches a configured
        // "shop-orders-v2", and the first match wins.
        var consumerConfig = _consumersConfig.Consumers.FirstOrDefault(x => (x.GroupId ?? string.Empty).ToLower().Contains(groupId.ToLower()));
        // When every configured consumer allows topic auto-creation, a group that is not found
        // falls back to the first consumer entry. Otherwise a group that is not found raises an
        // error.
        if (_consumersConfig.Consumers.EmptyIfNull().All(x => x.AllowAutoCreateTopics is true))
        {
            if (consumerConfig == null)
            {
                consumerConfig = _consumersConfig.Consumers.FirstOrDefault();
                // A blank GroupId becomes the topic plus "-game", e.g. "scores" gives
                // "scores-game". This writes into a copy, so the shared config keeps its blank GroupId.
                if (consumerConfig != null) 
                    if (string.IsNullOrWhiteSpace(consumerConfig.GroupId)) 
                    {
                        consumerConfig = new ConsumerConfig(consumerConfig.ToDictionary(x => x.Key, x => x.Value));
                        _groupId = consumerConfig.GroupId = topic + "-game";
                    }
            }
        }
        else
        {
            // The message lists the configured group ids so that a mismatch can be spotted.
            if (consumerConfig == null)
                throw new InvalidOperationException(
                    $"Unable to find ({groupId}) Consumer Group in configuration file. Only ({string.Join(",", _consumersConfig.Consumers.EmptyIfNull().Select(x => x.GroupId))}) set up in appsettings.json file");
        }

        ConsumerConfig = consumerConfig;

        // Only the value deserializer is set, so keys use the client library's built-in
        // deserializers.
        var consumer = _consumer = new ConsumerBuilder<TKey, TValue>(consumerConfig)
            .SetValueDeserializer(new KafkaDeserializer<TValue>())
            .Build();

        // The admin client only serves the metadata lookup used when replaying from a date. It
        // runs on the consumer's handle, so it has the consumer's connection and security settings.
        var adminClient = _adminClient = new DependentAdminClientBuilder(consumer.Handle)
            .Build();

        // Stored for GetTopicPartitionsOffsets when it is called without a topic.
        _topic = topic;


        // The blocking Consume call runs on a pool thread, and the returned task completes only
        // when the loop exits. If stoppingToken is already cancelled, the loop never starts and
        // the await throws.
        await Task.Run(() => StartConsumerLoop(consumer, adminClient, handler, topic, stoppingToken), stoppingToken);
    }

    public void Close()
    {
        try
        {
            // Close leaves the consumer group but keeps _consumer, so a later Dispose can still
            // release it.
            _consumer?.Close();
            _adminClient?.Dispose();
            _adminClient = null;
        }
        catch (Exception e)
        {
            _logger.LogError("KafkaConsumer close error:{0}", e.Message);
        }
    }

    public void Dispose()
    {
        try
        {
            // Both fields are set to null, so a repeated Dispose or a later Close does nothing.
            _consumer?.Dispose();
            _consumer = null;
            _adminClient?.Dispose();
            _adminClient = null;
        }
        catch (Exception e)
        {
            _logger.LogError("KafkaConsumer dispose error:{0}", e.Message);
        }
    }

    private async Task StartConsumerLoop(IConsumer<TKey, TValue> consumer, IAdminClient adminClient,
        IKafkaHandler<TKey, TValue> handler, string topic, CancellationToken cancellationToken = default)
    {
        // Only the first ReConsume entry whose topic matches exactly, with case counted, is used.
        var reconsumeDate = _consumersConfig.ReConsume.EmptyIfNull().FirstOrDefault(x => x.Topic == topic)?.FromDate;
        if (reconsumeDate.HasValue)
        {
            var topicPartitionOffsets = GetTopicPartitionsOffsets(reconsumeDate.Value, consumer, adminClient, topic).ToArray();

            // Manual assignment skips group rebalancing, so this consumer reads every partition of
            // the topic from the offsets found.
            if (topicPartitionOffsets.Any()) 
                consumer.Assign(topicPartitionOffsets);
        }
        else
        {
            // Subscribing joins the group, which then hands out partitions and resumes from the
            // committed offsets.
            consumer.Subscribe(topic);
        }

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Waits until a message arrives. If the token is cancelled, it throws
                // OperationCanceledException, which ends the loop.
                var consumeResult = consumer.Consume(cancellationToken);

                if (consumeResult != null)
                    await handler.HandleAsync(consumeResult.Message.Key,
                        consumeResult.Message.Value, cancellationToken);
            }
            catch (OperationCanceledException exception)
            {
                _logger.LogError("Consume loop operation canceled error:{0}", exception.Message);
                break;
            }
            catch (ConsumeException exception)
            {
                // Non-fatal consume errors are logged and the loop reads again. Fatal errors end
                // the loop.
                _logger.LogError("Consume error:{0}", exception.Error.Reason);
                if (exception.Error.IsFatal)
                    break;
            }
            catch (Exception exception)
            {
                // Any other exception, including one thrown by the handler, ends the loop, after
                // which Consume returns normally.
                _logger.LogError("Unexpected error:{0}", exception);
                break;
            }
        }
    }

    /// <summary>
    /// For each partition, gives the first offset whose CreateTime is at or after the date. Without
    /// clients and topic, it uses those of the last Consume call and returns empty until that call
    /// has built both clients.
    /// </summary>
    public IEnumerable<TopicPartitionOffset> GetTopicPartitionsOffsets(DateTime reconsumeDate,
        IConsumer<TKey, TValue>? consumer = null, IAdminClient? adminClient = null, string? topic = null)
    {
        consumer ??= _consumer;
        adminClient ??= _adminClient;
        topic ??= _topic;
        if (consumer == null || adminClient == null)
            return Enumerable.Empty<TopicPartitionOffset>();

        // Metadata covers every topic in the cluster, and the filter keeps only the named one. An
        // unknown topic therefore yields no partitions. The metadata lookup waits up to 20 seconds
        // and the offset lookup up to 5 seconds.
        var partitions = adminClient.GetMetadata(GetMetadataTimeout).Topics
            .AsParallel()
            .Where(t => t.Topic == topic)
            .SelectMany(x => x.Partitions)
            .Select(p => new TopicPartition(topic, p.PartitionId))
            .Select(tp => new TopicPartitionTimestamp(tp, new Timestamp(reconsumeDate, TimestampType.CreateTime)))
            .ToArray();

        // A partition with no message at or after the date gets the end offset, so it delivers
        // only new messages.
        return consumer.OffsetsForTimes(partitions, OffsetsForTimesTimeout);
    }
}
