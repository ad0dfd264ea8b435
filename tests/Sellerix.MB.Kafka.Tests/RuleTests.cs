/*
 * Checks the library's rules: how a consumer picks its Consumers entry from a group id and when it
 * falls back to the first entry, that a producer needs a Producers entry, that a throwing consume
 * handler ends the service's loop, and how KafkaSerializer and KafkaDeserializer treat Null,
 * Ignore, empty data and JSON values.
 */
using System.Text;
using Confluent.Kafka;
using Microsoft.Extensions.DependencyInjection;
using Sellerix.MB.Kafka.Interfaces;
using Sellerix.MB.Kafka.Serialization;

namespace Sellerix.MB.Kafka.Tests;

public class RuleTests
{
    [Fact]
    public async Task GroupIsMatchedByCaseInsensitiveSubstringElseUnmatchedThrows()
    {
        var topic = KafkaHost.NewName("groups");
        var settings = KafkaHost.Settings("orders-replay");
        settings["Kafka:Consumers:1:BootstrapServers"] = KafkaHost.Broker.BootstrapServers;
        settings["Kafka:Consumers:1:GroupId"] = "Scores-Main";
        // The service's group "billing" is a substring of neither "orders-replay" nor
        // "Scores-Main", so no entry matches.
        using var host = KafkaHost.Build(topic, "billing", settings, typeof(RecordingHandler));
        var consumer = host.Consumer();

        // Only the first entry allows auto-created topics, so there is no fallback, and the service passes the
        // failure on to the host.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(async () =>
        {
            await host.StartAsync();
            await host.ConsumerService().ExecuteTask!.WaitAsync(KafkaHost.Wait);
        });
        // The error message lists the configured group ids joined by a comma.
        Assert.Contains("orders-replay,Scores-Main", error.Message);

        // The token is already cancelled, yet the entry is still chosen first, as the config
        // checked next shows: "SCORES" matches "Scores-Main" as a case-insensitive substring.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => consumer.Consume("SCORES", topic, new CancellationToken(true)));
        Assert.Equal("Scores-Main", consumer.ConsumerConfig!.GroupId);
    }

    [Fact]
    public async Task UnmatchedGroupFallsBackToTheFirstEntryWhenAllAllowAutoCreatedTopics()
    {
        var topic = KafkaHost.NewName("fallback");
        // Entry 0 has the group id " ", which is not found in "unmatched", and entry 1 also allows
        // auto-created topics, so the fallback applies.
        var settings = KafkaHost.Settings(" ");
        settings["Kafka:Consumers:1:BootstrapServers"] = KafkaHost.Broker.BootstrapServers;
        settings["Kafka:Consumers:1:GroupId"] = "other";
        settings["Kafka:Consumers:1:AllowAutoCreateTopics"] = "true";
        using var host = KafkaHost.Build(topic, "unmatched", settings, typeof(RecordingHandler));
        var consumer = host.Consumer();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => consumer.Consume("unmatched", topic, new CancellationToken(true)));
        // On the fallback, the group id is the topic followed by "-game", not the id of the first
        // entry.
        Assert.Equal(topic + "-game", consumer.ConsumerConfig!.GroupId);
    }

    [Fact]
    public void ProducerWithoutProducersEntryThrows()
    {
        var settings = KafkaHost.Settings("g");
        settings.Remove("Kafka:Producers:0:BootstrapServers");
        using var host = KafkaHost.Build("t", "g", settings, typeof(RecordingHandler));
        // With no Producers entry left in the settings, resolving the producer throws.
        Assert.Throws<InvalidOperationException>(() => host.Services.GetRequiredService<IKafkaProducer<string, Paint>>());
    }

    [Fact]
    public async Task HandlerThatThrowsEndsTheConsumeLoop()
    {
        var topic = KafkaHost.NewName("failing");
        using var host = KafkaHost.Build(topic, topic, KafkaHost.Settings(topic), typeof(ThrowingHandler));
        using var timeout = new CancellationTokenSource(KafkaHost.Wait);
        await host.StartAsync(timeout.Token);
        await host.Services.GetRequiredService<PaintProduceHandler>().HandleAsync("k", new Paint(), timeout.Token);
        await host.Received().ReadAsync(timeout.Token);
        // The loop ends on its own after the throw, before StopAsync; if it did not, the 30 second
        // wait would fail the test.
        await host.ConsumerService().ExecuteTask!.WaitAsync(KafkaHost.Wait);
        await host.StopAsync(timeout.Token);
    }

    [Fact]
    public void NullWritesNoBytesAndReadsOnlyEmptyDataAndIgnoreCannotBeWritten()
    {
        // For Null, serializing gives null bytes, and empty data flagged as null reads back as
        // null.
        Assert.Null(new KafkaSerializer<Null>().Serialize(null!, default));
        Assert.Null(new KafkaDeserializer<Null>().Deserialize(ReadOnlySpan<byte>.Empty, true, default));
        // Data that is not empty cannot be read as Null.
        Assert.Throws<ArgumentException>(() => new KafkaDeserializer<Null>().Deserialize("{}"u8, false, default));
        Assert.Null(new KafkaDeserializer<Paint>().Deserialize(ReadOnlySpan<byte>.Empty, true, default));
        // Ignore is only for reading, so serializing it throws.
        Assert.Throws<NotSupportedException>(() => new KafkaSerializer<Ignore>().Serialize(null!, default));
    }

    [Fact]
    public void ValuesAreCamelCaseJsonWithEnumStringsAndNoNulls()
    {
        var bytes = new KafkaSerializer<Paint>().Serialize(new Paint { Shade = Shade.DeepBlue }, default);
        // Property names and enum values come out in camelCase, the enum is written as a string,
        // and the null Name is left out.
        Assert.Equal("{\"shade\":\"deepBlue\"}", Encoding.UTF8.GetString(bytes!));
    }
}
