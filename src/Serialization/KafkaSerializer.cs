/*
 * Turns values into UTF-8 JSON bytes for the producer. A Null type writes no payload, and Ignore
 * cannot be produced.
 */
using System.Text;
using System.Text.Json;
using Confluent.Kafka;

namespace Sellerix.MB.Kafka.Serialization;

internal sealed class KafkaSerializer<T> : BaseSerialization<T>, ISerializer<T>
{
    public byte[]? Serialize(T data, SerializationContext context) =>
        typeof(T) == typeof(Null)
            ? null
            : typeof(T) == typeof(Ignore)
                ? throw new NotSupportedException("Not Supported.")
                : Encoding.UTF8.GetBytes(JsonSerializer.Serialize(data, typeof(T), JsonSerializerOptions));
}
