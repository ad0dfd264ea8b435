/*
 * Names a topic and the creation date from which its messages are replayed.
 */
namespace Sellerix.MB.Kafka.Configuration;

public class ReConsume
{
    public string? Topic { get; set; }
    public DateTime? FromDate { get; set; }
}
