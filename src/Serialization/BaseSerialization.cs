/*
 * Provides the JSON options for the Kafka value serializer and deserializer.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sellerix.MB.Kafka.Serialization;

public abstract class BaseSerialization<T>
{
    /// <summary>
    /// A new options object is built on each access. It uses camelCase names, reads names without
    /// regard to case, accepts numbers and enums as strings, and omits nulls when writing.
    /// </summary>
    protected JsonSerializerOptions JsonSerializerOptions => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = {new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true)},
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
