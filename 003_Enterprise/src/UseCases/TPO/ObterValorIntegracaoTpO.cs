/*
 * Looks up the value that a TpO carries for one integration parameter. Executar routes through a
 * static memoized delegate or straight to _Executar, and catches any exception as an error result.
 * _Executar validates the input first and only then builds a parameterized SQL Server query. Each
 * of the TpO and the integration parameter is matched by Oid when that Oid is above 7, and
 * otherwise by hierarchy number or internal name.
 */
using Enterprise.DB;
using Enterprise.UseCases.Erros;
using Enterprise.Utils;
using Enterprise.Logging;
using Enterprise.Validacoes;
using System.Data.Common;

namespace Enterprise.UseCases.TPO
{
    public record ObterValorIntegracaoTpOInput
    {
        public string TPO { get; set; }
        public Int32 OidTpoIntegracao { get; set; }
        public Int32 TpoOid { get; set; }
        public String NomeInternoIntegracao { get; set; }
    }

    public record ObterValorIntegracaoTpOOutput
    {
        public string Valor { get; set; }
        public int TpOIntegracaoOid { get; set; }
    }

    public class ObterValorIntegracaoTpO
    {
        /// <summary>
        /// The log is per instance, but the cache below is static and shared by every instance.
        /// </summary>
        private Enterprise.Logging.Log log = new Log("ObterValorIntegracaoTpO", null);

        /// <summary>
        /// With usarCache false the cache is bypassed, and the query is rebuilt and run on each
        /// call.
        /// </summary>
        public ResultadoOperacao<ObterValorIntegracaoTpOOutput> Executar(ObterValorIntegracaoTpOInput filtros, EnterpriseDBContext dbContext, bool usarCache = true)
        {
            try
            {
                var resultado = usarCache ?
                    _ExecutarComCache((filtros, dbContext)) :
                    _Executar(filtros, dbContext);

                return resultado;
            }
            catch (Exception ex)
            {
                log.Error("Erro ao obter integração de TpO: " + ex.Message);

                return ObterResultadoOperacaoParaExcecao<ObterValorIntegracaoTpOOutput>.Obter(ex);
            }
        }

        /// <summary>
        /// The cache key is the tuple of input and context. Because the input is a record, inputs
        /// with equal property values are equal as tuple components.
        /// </summary>
        private static Func<(ObterValorIntegracaoTpOInput, EnterpriseDBContext), ResultadoOperacao<ObterValorIntegracaoTpOOutput>> _ExecutarComCache =
            new MemoizeOneArgument<(ObterValorIntegracaoTpOInput, EnterpriseDBContext), ResultadoOperacao<ObterValorIntegracaoTpOOutput>>(input => _Executar(input.Item1, input.Item2)).Memoize();



        /// <summary>
        /// Validation failures never reach the database. They become error E000A, whose message
        /// text is filled from the failed rule's message through the %mensagem placeholder.
        /// </summary>
        private static ResultadoOperacao<ObterValorIntegracaoTpOOutput> _Executar(ObterValorIntegracaoTpOInput input, EnterpriseDBContext dbContext)
        {
            var executarValidacoesResultado = _ExecutarValidacoes(input, dbContext);

            var resultado = executarValidacoesResultado.DadosValidos switch
            {
                true => _ObterNoBanco(input, dbContext),
                false => new ResultadoOperacao<ObterValorIntegracaoTpOOutput>
                {
                    Resultado = null,
                    Status = StatusOperacao.ERRO,
                    Erro = new ErroSistema()
                    {
                        CodigoErro = "E000A",
                        Mensagem = new ObterMensagemErro().Executar("E000A", new Dictionary<string, string>
                                {
                                    {"%mensagem", executarValidacoesResultado.Mensagem}
                                })
                    }
                }
            };

            return resultado;
        }

        /// <summary>
        /// Each rule passes when its Oid is above 7 or its text is not blank. For example, TpoOid 5
        /// with a blank TPO fails, while TpoOid 8 passes whatever TPO holds.
        /// </summary>
        public static ResultadoValidacao<ObterValorIntegracaoTpOInput> _ExecutarValidacoes(ObterValorIntegracaoTpOInput filtros, EnterpriseDBContext dbContext)
        {
            var resultado = new PipelineValidacoes<ObterValorIntegracaoTpOInput>(filtros)
            .Adicionar(_ => filtros.TpoOid > 7 || !string.IsNullOrWhiteSpace(filtros.TPO), _ => $"É obrigatório informar o TpO.")
            .Adicionar(_ => filtros.OidTpoIntegracao > 7 || !string.IsNullOrWhiteSpace(filtros.NomeInternoIntegracao), _ => $"É obrigatório informar o parâmetro do TpO.")
            .Executar();

            return resultado;
        }

        private static ResultadoOperacao<ObterValorIntegracaoTpOOutput> _ObterNoBanco(ObterValorIntegracaoTpOInput filtros, EnterpriseDBContext dbContext)
        {
            var sqlTextBuilder = new SqlTextBuilder();

            // Both branches build the same query and differ only in how the integration is
            // identified. The derived table X keeps, for each HIERARQUIAMASCARA, the lowest NIVEL
            // among ancestor rows (D.RSUPER) that hold a value for this integration. Joining on it
            // discards values set at higher levels: if ancestors at levels 0 and 2 both have
            // values, only the level 0 row survives.
            if (filtros.OidTpoIntegracao > 7)
            {
                sqlTextBuilder
                    .Adicionar("SELECT RTRIM(I.VALOR) VALOR ")
                    .Adicionar("FROM TPO_R TPO (NOLOCK) ")
                    .Adicionar(" JOIN DESCENDENCIATPO D (NOLOCK) ON TPO.OID = D.RSUB ")
                    .Adicionar(" JOIN TPOINTERFERENCIA I (NOLOCK) ON I.RTPO = D.RSUPER AND I.RTPOINTEGRACAO = @OidTpOIntegracao ")
                    .Adicionar(" JOIN (SELECT TPO.HIERARQUIAMASCARA, MIN(D.NIVEL) NIVEL ")
                    .Adicionar("        FROM TPO_R TPO (NOLOCK) ")
                    .Adicionar("            JOIN DESCENDENCIATPO D (NOLOCK) ON TPO.OID = D.RSUB ")
                    .Adicionar("            JOIN TPOINTERFERENCIA I (NOLOCK) ON I.RTPO = D.RSUPER AND I.RTPOINTEGRACAO = @OidTpOIntegracao ")
                    .Adicionar("        GROUP BY TPO.HIERARQUIAMASCARA) X ON X.HIERARQUIAMASCARA = TPO.HIERARQUIAMASCARA AND X.NIVEL = D.NIVEL ")
                    .AdicionarParametro("@OidTpOIntegracao", filtros.OidTpoIntegracao);
            }
            else
            {
                sqlTextBuilder
                .Adicionar("SELECT RTRIM(I.VALOR) VALOR ")
                .Adicionar("FROM TPO_R TPO (NOLOCK) ")
                .Adicionar(" JOIN DESCENDENCIATPO D (NOLOCK) ON TPO.OID = D.RSUB ")
                .Adicionar(" JOIN TPOINTERFERENCIA I (NOLOCK) ON I.RTPO = D.RSUPER AND I.RTPOINTEGRACAO = (SELECT OID FROM TPOINTEGRACAO WHERE NOMEINTERNO = @NomeInterno) ")
                .Adicionar(" JOIN (SELECT TPO.HIERARQUIAMASCARA, MIN(D.NIVEL) NIVEL ")
                .Adicionar("        FROM TPO_R TPO (NOLOCK) ")
                .Adicionar("            JOIN DESCENDENCIATPO D (NOLOCK) ON TPO.OID = D.RSUB ")
                .Adicionar("            JOIN TPOINTERFERENCIA I (NOLOCK) ON I.RTPO = D.RSUPER AND I.RTPOINTEGRACAO = (SELECT OID FROM TPOINTEGRACAO WHERE NOMEINTERNO = @NomeInterno) ")
                .Adicionar("        GROUP BY TPO.HIERARQUIAMASCARA) X ON X.HIERARQUIAMASCARA = TPO.HIERARQUIAMASCARA AND X.NIVEL = D.NIVEL ")
                .AdicionarParametro("@NomeInterno", filtros.NomeInternoIntegracao);
            }

            // This WHERE is appended after the joins from either branch, so both branches must end
            // ready for a WHERE clause.
            if (filtros.TpoOid > 7)
            {
                sqlTextBuilder
                    .Adicionar("WHERE TPO.OID = @OidTpO")
                    .AdicionarParametro("@OidTpO", filtros.TpoOid);
            }
            else
            {
                sqlTextBuilder
                   .Adicionar("WHERE TPO.HIERARQUIANUMERO = @TpO")
                   .AdicionarParametro("@TpO", filtros.TPO);
            }


            using DbDataReader dr = sqlTextBuilder.BuscarDadosDataReader(dbContext, false);

            // Valor starts empty, so a missing row or a NULL VALOR still returns an empty string
            // with success status, and TpOIntegracaoOid stays 0.
            var output = new ObterValorIntegracaoTpOOutput { Valor = "" };
            // Only the first row is read, and any further rows are ignored.
            if (dr.Read())
            {
                output.Valor = !dr.IsDBNull(dr.GetOrdinal("VALOR")) ? dr.GetString(dr.GetOrdinal("VALOR")) : "";
                // This copies the Oid from the input, so when the integration was matched by
                // internal name, the output keeps the Oid that was passed in rather than the one
                // found.
                output.TpOIntegracaoOid = filtros.OidTpoIntegracao;
            }

            return new ResultadoOperacao<ObterValorIntegracaoTpOOutput>
            {
                Resultado = output,
                Erro = null,
                Status = StatusOperacao.SUCESSO
            };
        }
    }
}
