/*
 * Hosted background service that runs one consume loop for the Topic and GroupId, which a subclass
 * must set before ExecuteAsync runs. ExecuteAsync awaits IKafkaConsumer.Consume, which completes
 * only when the loop ends, so the service runs for the life of the loop.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Sellerix.MB.Kafka.Interfaces;

namespace Sellerix.MB.Kafka.Services;

public abstract class BaseConsumerService<TKey, TValue> : BackgroundService where TValue : class
{
    private readonly IKafkaConsumer<TKey, TValue> _consumer;
    protected readonly ILogger<BaseConsumerService<TKey, TValue>> _logger;
    private bool _disposed;

    protected string Topic { get; set; } = null!;
    protected string GroupId { get; set; } = null!;


    protected BaseConsumerService(
        IKafkaConsumer<TKey, TValue> kafkaConsumer, 
        ILogger<BaseConsumerService<TKey, TValue>> logger)
    {
        _consumer = kafkaConsumer;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken = default)
    {
        try
        {
            await _consumer.Consume(GroupId, Topic, stoppingToken);
        }
        catch (Exception e)
        {
            // The exception is logged and rethrown, so the host sees that the service has failed.
            _logger.LogError("{0} ConsumeFailedOnTopic - {1}, {2}", 500, Topic, e);
            throw;
        }
    }

    public override void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if(_disposed)
            return;
        if (disposing)
        {
            // The injected consumer is a singleton for each type pair, so closing and disposing it
            // here also releases the clients that the last Consume call built for any other
            // service of the same pair.
            if (_consumer != null)
            {
                _consumer.Close();
                _consumer.Dispose();
                // BackgroundService.Dispose cancels the stopping token, which runs after the
                // consumer has already been closed.
                base.Dispose();
            }
        }
        _disposed = true;
    }

    ~BaseConsumerService()
    {
        Dispose(false);
    }
}
