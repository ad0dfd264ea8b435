// Stand-in for a Kafka broker: starts librdkafka's mock cluster (inside Confluent.Kafka) on loopback,
// prints its bootstrap address and runs until it is stopped. It has no time index: a lookup by
// timestamp answers the log end.
using Confluent.Kafka;

using var broker = new KafkaMockBroker.MockBroker();
Console.WriteLine(broker.BootstrapServers);
await Task.Delay(Timeout.Infinite);

namespace KafkaMockBroker
{
    /// <summary>
    /// The mock cluster lives as long as the client that started it.
    /// </summary>
    public sealed class MockBroker : IDisposable
    {
        private readonly IAdminClient _client;

        public MockBroker()
        {
            var config = new AdminClientConfig();
            config.Set("test.mock.num.brokers", "1");
            _client = new AdminClientBuilder(config).SetLogHandler((_, _) => { }).Build();
            BootstrapServers = string.Join(",", _client.GetMetadata(TimeSpan.FromSeconds(10)).Brokers.Select(b => $"{b.Host}:{b.Port}"));
        }

        public string BootstrapServers { get; }

        public void Dispose() => _client.Dispose();
    }
}
