/*
 * Runs the library end to end against the mock broker shared through KafkaHost: values go out
 * through a produce handler or the producer and come back through the consume handler, which
 * writes them to a channel the test reads. The broker-backed tests take fresh topic and group
 * names, so they never see each other's messages. The checks cover the singleton producer and
 * consumer shared by two consumer services, the default value sent for a null, replay from a
 * timestamp over every partition, and what disposal does to the consumer and to a producer with
 * queued messages.
 */
using Confluent.Kafka;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Sellerix.MB.Kafka.Interfaces;
using Sellerix.MB.Kafka.Producer;

namespace Sellerix.MB.Kafka.Tests;

public class JobTests
{
    [Fact]
    public async Task ProducedValuesReachTheConsumeHandlerInOrder()
    {
        var topic = KafkaHost.NewName("paints");
        var group = KafkaHost.NewName("painters");
        // The second pair feeds a second consumer service, and both groups get a Consumers entry
        // in the settings because a group id that matches no entry makes the consumer throw.
        var (otherTopic, otherGroup) = (KafkaHost.NewName("paints"), KafkaHost.NewName("painters"));
        using var host = KafkaHost.Build(topic, group, KafkaHost.Settings(group, otherGroup), typeof(RecordingHandler));
        // Two resolutions returning the same instance show that the producer and the consumer are
        // singletons, which is what lets the second service below share the host's consumer.
        Assert.Same(host.Services.GetRequiredService<IKafkaProducer<string, Paint>>(), host.Services.GetRequiredService<IKafkaProducer<string, Paint>>());
        Assert.Same(host.Services.GetRequiredService<IKafkaConsumer<string, Paint>>(), host.Services.GetRequiredService<IKafkaConsumer<string, Paint>>());
        using var timeout = new CancellationTokenSource(KafkaHost.Wait);
        await host.StartAsync(timeout.Token);
        // A second service for another topic runs on the same shared consumer.
        var other = new PaintConsumerService(host.Consumer(), otherTopic, otherGroup);
        await other.StartAsync(timeout.Token);

        var produceHandler = host.Services.GetRequiredService<PaintProduceHandler>();
        // The returned delivery result has Persisted status once the broker has acknowledged the
        // message, so the first value is stored before the second is sent.
        var delivered = await produceHandler.HandleAsync("k", new Paint { Name = "first", Shade = Shade.DeepBlue }, timeout.Token);
        Assert.Equal(PersistenceStatus.Persisted, delivered.Status);
        // A null value goes through the IKafkaHandler interface; the second read below shows that
        // the handler's GetHandlerValue result was sent in its place: no Name and Shade.PaleGreen.
        await ((IKafkaHandler<string, Paint>)produceHandler).HandleAsync("k", null!, timeout.Token);

        // Both messages use key "k", so they land in the same partition, which is what makes their
        // order on reading reliable.
        var first = await host.Received().ReadAsync(timeout.Token);
        var second = await host.Received().ReadAsync(timeout.Token);
        Assert.Equal(("k", "first", Shade.DeepBlue), (first.Key, first.Value.Name, first.Value.Shade));
        Assert.Equal(("k", null, Shade.PaleGreen), (second.Key, second.Value.Name, second.Value.Shade));
        // The other service's handler writes to the same singleton channel, so a message produced
        // straight to the other topic is read here too.
        await host.Services.GetRequiredService<IKafkaProducer<string, Paint>>().ProduceAsync(otherTopic, "o", new Paint { Name = "other" });
        Assert.Equal("other", (await host.Received().ReadAsync(timeout.Token)).Value.Name);

        await other.StopAsync(timeout.Token);
        await host.StopAsync(timeout.Token);
        // The host's own service has finished its background loop once StopAsync returns.
        Assert.True(host.ConsumerService().ExecuteTask!.IsCompleted);
    }

    [Fact]
    public async Task ReConsumeAssignsEveryPartitionOfTheTopic()
    {
        var topic = KafkaHost.NewName("replay");
        var group = KafkaHost.NewName("replayers");
        // Asking for the topic's metadata creates it.
        using var admin = new AdminClientBuilder(new AdminClientConfig { BootstrapServers = KafkaHost.Broker.BootstrapServers }).Build();
        // The topic's partition ids, in the broker's order; they are sorted only on the consumer's
        // side before comparing.
        var partitions = admin.GetMetadata(topic, KafkaHost.Wait).Topics.Single().Partitions.Select(p => p.PartitionId).ToList();
        var settings = KafkaHost.Settings(group);
        // A subscription finds no committed offset and stops on this reset policy; an assignment has its offsets.
        settings["Kafka:Consumers:0:AutoOffsetReset"] = "Error";
        // A ReConsume entry naming this topic with a FromDate makes the consumer assign the
        // topic's partitions at offsets looked up for that time instead of subscribing.
        settings["Kafka:ReConsume:0:Topic"] = topic;
        settings["Kafka:ReConsume:0:FromDate"] = "2026-01-01";
        using var host = KafkaHost.Build(topic, group, settings, typeof(RecordingHandler));
        var consumer = host.Consumer();
        using var timeout = new CancellationTokenSource(KafkaHost.Wait);
        await host.StartAsync(timeout.Token);
        List<TopicPartitionOffset> offsets;
        // The service consumes in the background after StartAsync returns, so the lookup is polled
        // every 100 ms until it gives offsets; the timeout token ends the wait.
        while ((offsets = consumer.GetTopicPartitionsOffsets(new DateTime(2026, 1, 1)).ToList()).Count == 0)
            await Task.Delay(100, timeout.Token);
        Assert.Equal(partitions, offsets.Select(o => o.Partition.Value).Order());

        // The stand-in has no time index and answers the log end, so only what is produced after the
        // loop's own lookup arrives: produce until one message does.
        var received = host.Received().ReadAsync(timeout.Token).AsTask();
        while (!received.IsCompleted)
        {
            await host.Services.GetRequiredService<PaintProduceHandler>().HandleAsync("k", new Paint { Name = "after" }, timeout.Token);
            // Each round waits at most 500 ms for a message before producing again.
            await Task.WhenAny(received, Task.Delay(500));
        }
        Assert.Equal("after", (await received).Value.Name);
        await host.StopAsync(timeout.Token);
    }

    [Fact]
    public async Task StoppingClosesTheConsumerOnceAndFlushesTheProducer()
    {
        var consumer = new RecordingConsumer();
        var service = new PaintConsumerService(consumer, "t", "g");
        service.Dispose();
        service.Dispose();
        // Two Dispose calls on the service still give exactly one Close followed by one Dispose on
        // the consumer.
        Assert.Equal(["Close", "Dispose"], consumer.Calls);

        var topic = KafkaHost.NewName("flush");
        var settings = KafkaHost.Settings(topic);
        // The message waits in the queue until a flush sends it.
        settings["Kafka:Producers:0:LingerMs"] = "5000";
        using var host = KafkaHost.Build(topic, topic, settings, typeof(RecordingHandler));
        // Cast to the concrete class so the test can call Dispose on it directly.
        var producer = (KafkaProducer<string, Paint>)host.Services.GetRequiredService<IKafkaProducer<string, Paint>>();
        var pending = producer.ProduceAsync(topic, "k", new Paint());
        // Dispose runs on a pool thread under a 30 second limit, so a Dispose that hangs fails the
        // test instead of blocking it.
        await Task.Run(producer.Dispose).WaitAsync(KafkaHost.Wait);
        // With a 5 second linger, the pending send completes as Persisted within the wait only
        // because Dispose flushed the queue.
        Assert.Equal(PersistenceStatus.Persisted, (await pending.WaitAsync(KafkaHost.Wait)).Status);
    }

    /// <summary>
    /// Consume completes at once, and Close and Dispose only record their names, in call order.
    /// </summary>
    private sealed class RecordingConsumer : IKafkaConsumer<string, Paint>
    {
        public List<string> Calls { get; } = [];

        public Task Consume(string groupId, string topic, CancellationToken stoppingToken = default) => Task.CompletedTask;

        public void Close() => Calls.Add("Close");

        public void Dispose() => Calls.Add("Dispose");
    }
}
