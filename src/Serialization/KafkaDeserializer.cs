using System.Text;
using System.Text.Json;
using Confluent.Kafka;

namespace Sellerix.MB.Kafka.Serialization;

internal sealed class KafkaDeserializer<T> : BaseSerialization<T>, IDeserializer<T>
{
    /// <summary>
    /// A Null type accepts only empty data and throws otherwise. Ignore skips parsing and yields
    /// default. Every other type yields default for a null value and is parsed as UTF-8 JSON otherwise.
    /// </summary>
    public T Deserialize(ReadOnlySpan<byte> data, bool isNull, SerializationContext context) =>
        typeof(T) == typeof(Null)
            ? (data.Length > 0 ? throw new ArgumentException("The data is null.") : default)!
            : typeof(T) == typeof(Ignore)
                ? default!
                : isNull ? default! : JsonSerializer.Deserialize<T>(Encoding.UTF8.GetString(data), JsonSerializerOptions)!;
}
