// A caller of Sellerix.MB.Kafka: each input line "key text" is produced through a produce handler,
// a line with only a key sends GetHandlerValue's value, and the consumer service prints each message.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Sellerix.MB.Kafka;
using Sellerix.MB.Kafka.Consumer.Handlers;
using Sellerix.MB.Kafka.Interfaces;
using Sellerix.MB.Kafka.Producer.Handlers;
using Sellerix.MB.Kafka.Services;

// The content root is the executable's folder, so appsettings files load from there whatever the
// working directory.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Services.AddKafka(builder.Configuration);
builder.Services.AddHostedService<NoteConsumerService>();
builder.Services.AddScoped<IKafkaHandler<string, Note>, NoteConsumeHandler>();
builder.Services.AddSingleton<NoteProduceHandler>();
using var host = builder.Build();
await host.StartAsync();

var produceHandler = host.Services.GetRequiredService<NoteProduceHandler>();
var produced = 0;
while (Console.ReadLine() is { } line)
{
    // The line splits into at most two parts, a key and the rest of the line with its inner spaces
    // kept. For example, "  a hello world " gives ["a", "hello world"]. A blank line gives no
    // parts and is skipped.
    var parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    if (parts.Length == 0)
        continue;
    // A key-only line passes null, so the handler sends GetHandlerValue's value, a Note of kind
    // KeyOnly with no text.
    await produceHandler.HandleAsync(parts[0], parts.Length > 1 ? new Note { Text = parts[1], Kind = NoteKind.FromInput } : null!);
    produced++;
}

// The consumer gets a bounded time to catch up with what was produced.
var deadline = DateTime.UtcNow.AddSeconds(30);
// Consumed is summed over every handler instance, so this waits until each produced line has been
// printed, or until 30 seconds have passed.
while (NoteConsumeHandler.Consumed < produced && DateTime.UtcNow < deadline)
    await Task.Delay(100);
await host.StopAsync();

public enum NoteKind { FromInput, KeyOnly }

public class Note
{
    public string? Text { get; set; }
    public NoteKind Kind { get; set; }
}

public class NoteProduceHandler : KafkaProduceBaseHandler<string, Note>
{
    public NoteProduceHandler(IKafkaProducer<string, Note> producer, ILogger<KafkaProduceBaseHandler<string, Note>> logger)
        : base(producer, logger) => Topic = NoteConsumerService.NotesTopic;

    protected override Note GetHandlerValue() => new() { Kind = NoteKind.KeyOnly };
}

public class NoteConsumeHandler : KafkaConsumeBaseHandler<string, Note>
{
    /// <summary>
    /// The handler is registered as scoped, so the count is static to outlive any one instance, and
    /// it is raised with Interlocked.
    /// </summary>
    private static int _consumed;

    public NoteConsumeHandler(ILogger<KafkaConsumeBaseHandler<string, Note>> logger) : base(logger)
    {
    }

    public static int Consumed => _consumed;

    protected override Task ProcessData(string key, Note value, CancellationToken cancellationToken)
    {
        Console.WriteLine($"consumed {key}: {value.Text ?? "(no text)"} [{value.Kind}]");
        Interlocked.Increment(ref _consumed);
        return Task.CompletedTask;
    }
}

public class NoteConsumerService : BaseConsumerService<string, Note>
{
    public const string NotesTopic = "notes";

    public NoteConsumerService(IKafkaConsumer<string, Note> consumer, ILogger<BaseConsumerService<string, Note>> logger)
        : base(consumer, logger)
    {
        Topic = NotesTopic;
        GroupId = "notes-example";
    }
}
