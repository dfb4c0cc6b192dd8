using Enterprise.DB;
using Enterprise.Utils;

namespace Enterprise.UseCases.TPO
{
    public record ObterValorIntegracoesTpOInput
    {
        public int TpOOid { get; set; }
        public int[] TpOIntegracaoOid { get; set; }
    }

    public record ValorIntegracaoTpOOutput
    {
        public int TpOIntegracaoOid { get; set; }
        public string Valor { get; set; }
    }

    /// <summary>
    /// The values of several TpO integrations for one TpO, read as ObterValorIntegracaoTpO reads one:
    /// the value of the nearest TpO of the hierarchy that has it (the TpO itself, then its ancestors by
    /// DESCENDENCIATPO.NIVEL). An integration with no value for the TpO is left out of the list. Its own
    /// SQL, written to run on SQL Server and PostgreSQL: ObterValorIntegracaoTpO's text has (NOLOCK),
    /// which PostgreSQL reads as a column alias list. One query per call: usarCache, which the callers
    /// give, keeps nothing.
    /// </summary>
    public class ObterValorIntegracoesTpO
    {
        public ResultadoOperacao<List<ValorIntegracaoTpOOutput>> Executar(ObterValorIntegracoesTpOInput input, EnterpriseDBContext dbContext, bool usarCache = true)
        {
            try
            {
                var sql = new SqlTextBuilder()
                    .Adicionar("SELECT I.RTPOINTEGRACAO TpOIntegracaoOid, COALESCE(RTRIM(I.VALOR), '') Valor")
                    .Adicionar("FROM DESCENDENCIATPO D")
                    .Adicionar(" JOIN TPOINTERFERENCIA I ON I.RTPO = D.RSUPER")
                    .Adicionar("WHERE D.RSUB = @TpO")
                    .Adicionar("AND I.RTPOINTEGRACAO IN (" + string.Join(", ", input.TpOIntegracaoOid.Select((_, n) => "@Integracao" + n)) + ")")
                    .Adicionar("ORDER BY D.NIVEL")
                    .AdicionarParametro("@TpO", input.TpOOid);
                for (int n = 0; n < input.TpOIntegracaoOid.Length; n++)
                    sql.AdicionarParametro("@Integracao" + n, input.TpOIntegracaoOid[n]);

                // Nearest TpO first: the first row of each integration is its value.
                return ResultadoOperacao<List<ValorIntegracaoTpOOutput>>.Sucesso(
                    sql.BuscarDados<ValorIntegracaoTpOOutput>(dbContext).DistinctBy(v => v.TpOIntegracaoOid).ToList());
            }
            catch (Exception ex)
            {
                return ObterResultadoOperacaoParaExcecao<List<ValorIntegracaoTpOOutput>>.Obter(ex);
            }
        }
    }
}
