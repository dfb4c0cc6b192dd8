namespace Enterprise.Utils;

public static class ObterEnderecoMicroKafka
{
    /// <summary>host:porta do broker Kafka, de MICROKAFKA_HOST e MICROKAFKA_PORT.</summary>
    public static string _() => Env._("MICROKAFKA_HOST") + ":" + Env._("MICROKAFKA_PORT");
}
