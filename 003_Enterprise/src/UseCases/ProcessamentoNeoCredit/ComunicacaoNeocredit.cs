/*
 * Sends a processing request to the NeoCredit service as a JSON POST with a bearer token, and
 * wraps the HTTP outcome in a ResultadoOperacao.
 */
using Enterprise.UseCases.ProcessamentoNeoCredit.Contratos;
using System;
using System.Net.Http.Headers;
using Enterprise.UseCases.REST;
using Newtonsoft.Json;
using Enterprise.REST.Comum;
using Enterprise.Utils;

namespace Enterprise.UseCases.ProcessamentoNeoCredit
{
    public class ComunicacaoNeocredit : IComunicacaoNeocredit<EnvioNeocreditInput, EnvioProcessamentoNeocreditOutput>
    {
        public ResultadoOperacao<EnvioProcessamentoNeocreditOutput> EnviarProcessamento(EnvioNeocreditInput dados)
        {
            try
            {
                // The URL and token are read from environment variables on every call. A missing
                // URL makes the Uri constructor throw, and the catch turns that into an error
                // result.
                var url = new Uri(Environment.GetEnvironmentVariable("NEOCREDIT_ENVIO_PROCESSAMENTO_URL"));
                var auth = new AuthenticationHeaderValue("Bearer", Environment.GetEnvironmentVariable("NEOCREDIT_TOKEN"));

                var res = new JsonHttpClient().PostAsync<EnvioNeocreditInput, RetornoEnvioProcessamentoNeocredit>(url, dados, "application/json", auth, 1, true);

                // On failure Retorno is null but the raw response JSON is still kept. The E000E
                // error carries the status code and message reported by the client.
                return new ResultadoOperacao<EnvioProcessamentoNeocreditOutput>
                {
                    Resultado = new EnvioProcessamentoNeocreditOutput()
                    {
                        Retorno = res.Success ? res.Data : null,
                        JsonRetorno = res.ReturnJson
                    },
                    Status = res.Success ? StatusOperacao.SUCESSO : StatusOperacao.ERRO,
                    Erro = !res.Success
                        ? new ErroSistema
                        {
                            CodigoErro = "E000E",
                            Mensagem = $"StatusCode: {res.StatusCode} - Mensagem: {res.Message}"
                        }
                        : null
                };
            }
            catch (Exception ex)
            {
                return ObterResultadoOperacaoParaExcecao<EnvioProcessamentoNeocreditOutput>.Obter(ex);
            }
        }
    }
}
