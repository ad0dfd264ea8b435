/*
 * Binds every Kafka configuration model to the shared "Kafka" section name.
 */
using Sellerix.Configuration.Interfaces;

namespace Sellerix.MB.Kafka.Configuration;

public class BaseConfig : IConfigurationModel
{
    public const string SectionKey = "Kafka";

    public string SectionName => SectionKey;
}
