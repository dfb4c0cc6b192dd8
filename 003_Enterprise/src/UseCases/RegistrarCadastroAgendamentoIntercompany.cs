/*
 * Publishes an intercompany scheduling registration to the Kafka topic "AgendamentoInterCompany"
 * as camelCase JSON. The outcome is a ResultadoOperacao<bool>: SUCESSO with true after the send
 * completes, or whatever Obter builds from an exception.
 */
using Confluent.Kafka;
using Enterprise.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using static Enterprise.Utils.ObterResultadoOperacaoParaExcecao<bool>;

namespace Enterprise.UseCases
{
    public class RegistrarCadastroAgendamentoIntercompany : IRegistrarCadastroAgendamentoIntercompany
    {
        private Log log = new(nameof(RegistrarCadastroAgendamentoIntercompany));

        public async Task<ResultadoOperacao<bool>> Registrar(EventoCadastroAgendamentoIntercompanyInput dados)
        {
            try
            {
                // A producer is built for each call and disposed when the method returns;
                // MessageMaxBytes 31457280 is 30 × 1024 × 1024 bytes, i.e. 30 MiB.
                using var producer = new ProducerBuilder<Null, string>(
                    new ProducerConfig
                    {
                        BootstrapServers = Utils.ObterEnderecoMicroKafka._(),
                        MessageMaxBytes = 31457280
                    })
                    .Build();

                // The message has no key, and awaiting ProduceAsync waits for the delivery result,
                // so a failed delivery raises inside the try.
                await producer.ProduceAsync("AgendamentoInterCompany", new Message<Null, string>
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
                // Exceptions are turned into a result here and never reach the caller.
                return Obter(exception);
            }
        }
    }

    /// <summary>
    /// Serialized with camelCase names, so the fields go out as token, uid, requisicao and
    /// payloadRequisicao.
    /// </summary>
    public record EventoCadastroAgendamentoIntercompanyInput
    {
        public string? Token { get; set; }

        public Guid Uid { get; set; }

        public string? Requisicao { get; set; }

        public string? PayloadRequisicao { get; set; }
    }
}
