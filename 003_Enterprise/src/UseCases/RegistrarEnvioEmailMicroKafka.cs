/*
 * Publishes an EventoEmailInput to the Kafka topic "EnvioEmail" as camelCase JSON, using a
 * producer built and disposed per call. It returns SUCESSO with true once the awaited send
 * completes, and otherwise the result Obter builds from the caught exception.
 */
using Confluent.Kafka;
using Enterprise.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using static Enterprise.Utils.ObterResultadoOperacaoParaExcecao<bool>;

namespace Enterprise.UseCases
{
    public class RegistrarEnvioEmailMicroKafka : IRegistrarEnvioEmailMicroKafka
    {
        private Log log = new(nameof(RegistrarEnvioEmailMicroKafka));

        /// <summary>
        /// Implemented explicitly, so Registrar can be called only through an
        /// IRegistrarEnvioEmailMicroKafka reference, not on the class type.
        /// </summary>
        async Task<ResultadoOperacao<bool>> IRegistrarEnvioEmailMicroKafka.Registrar(Contratos.EventoEmailInput dados)
        {
            try
            {
                // 31457280 bytes is a 30 MiB message limit, the same as the intercompany producer.
                using var producer = new ProducerBuilder<Null, string>(
                    new ProducerConfig
                    {
                        BootstrapServers = Utils.ObterEnderecoMicroKafka._(),
                        MessageMaxBytes = 31457280
                    })
                    .Build();

                await producer.ProduceAsync("EnvioEmail", new Message<Null, string>
                {
                    Value = JsonConvert.SerializeObject(dados, new JsonSerializerSettings
                    {
                        ContractResolver = new CamelCasePropertyNamesContractResolver()
                    })
                });

                return
                    new ResultadoOperacao<bool>
                    {
                        Resultado = true
                        ,
                        Status = StatusOperacao.SUCESSO
                    };
            }
            catch (Exception exception)
            {
                return Obter(exception);
            }
        }
    }
}
