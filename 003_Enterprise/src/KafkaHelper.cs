/*
 * Checks whether the Kafka cluster at MICROKAFKA_HOST:MICROKAFKA_PORT answers a metadata request.
 * Any failure is logged as a warning and reported as false instead of thrown.
 */
using Confluent.Kafka;
using Confluent.Kafka.Admin;
using Enterprise.Logging;

public static class KafkaHelper
{
    private static Log log = new(nameof(KafkaHelper));

    public static async Task<bool> EstaDisponivel(int timeoutSeconds = 1)
    {
        // Runs the blocking check on a thread-pool thread so callers can await it.
        return await Task.Run(() => EstaDisponivelSync(timeoutSeconds));
    }

    public static bool EstaDisponivelSync(int timeoutSeconds = 1)
    {
        try
        {
            var config = new AdminClientConfig
            {
                BootstrapServers = Enterprise.Utils.Env._("MICROKAFKA_HOST") + ":" + Enterprise.Utils.Env._("MICROKAFKA_PORT"),
                SocketTimeoutMs = timeoutSeconds * 1000,
                ApiVersionRequestTimeoutMs = timeoutSeconds * 1000
            };

            using var adminClient = new AdminClientBuilder(config).Build();

            var metadata = adminClient.GetMetadata(TimeSpan.FromSeconds(timeoutSeconds));
            // A null metadata or Brokers list makes the comparison false, so only a reply listing
            // at least one broker counts as available.
            return metadata?.Brokers?.Count > 0;
        }
        catch (Exception ex)
        {
            log.Warn("Kafka indisponível: " + ex.Message);
            return false;
        }
    }
}
