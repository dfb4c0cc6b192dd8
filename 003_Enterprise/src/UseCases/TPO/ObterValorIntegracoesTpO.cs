using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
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
    /// which PostgreSQL reads as a column alias list. With usarCache a value already read through the
    /// same context is not read again.
    /// </summary>
    public class ObterValorIntegracoesTpO
    {
        private static readonly ConditionalWeakTable<EnterpriseDBContext, ConcurrentDictionary<(int, int), ValorIntegracaoTpOOutput>> _cache = new();

        public ResultadoOperacao<List<ValorIntegracaoTpOOutput>> Executar(ObterValorIntegracoesTpOInput input, EnterpriseDBContext dbContext, bool usarCache = true)
        {
            try
            {
                var lidos = _cache.GetOrCreateValue(dbContext);
                var integracoes = (input.TpOIntegracaoOid ?? []).Distinct().ToArray();
                var faltam = integracoes.Where(i => !usarCache || !lidos.ContainsKey((input.TpOOid, i))).ToArray();

                if (faltam.Length > 0)
                {
                    var sql = new SqlTextBuilder()
                        .Adicionar("SELECT I.RTPOINTEGRACAO TpOIntegracaoOid, RTRIM(I.VALOR) Valor")
                        .Adicionar("FROM DESCENDENCIATPO D")
                        .Adicionar(" JOIN TPOINTERFERENCIA I ON I.RTPO = D.RSUPER")
                        .Adicionar("WHERE D.RSUB = @TpO")
                        .Adicionar("AND I.RTPOINTEGRACAO IN (" + string.Join(", ", faltam.Select((_, n) => "@Integracao" + n)) + ")")
                        .Adicionar("ORDER BY D.NIVEL")
                        .AdicionarParametro("@TpO", input.TpOOid);
                    for (int n = 0; n < faltam.Length; n++)
                        sql.AdicionarParametro("@Integracao" + n, faltam[n]);

                    var linhas = sql.BuscarDados<ValorIntegracaoTpOOutput>(dbContext);
                    foreach (var integracao in faltam)
                        lidos[(input.TpOOid, integracao)] = linhas.FirstOrDefault(l => l.TpOIntegracaoOid == integracao);
                }

                return ResultadoOperacao<List<ValorIntegracaoTpOOutput>>.Sucesso(
                    integracoes.Select(i => lidos[(input.TpOOid, i)]).Where(v => v != null)
                        .Select(v => new ValorIntegracaoTpOOutput { TpOIntegracaoOid = v.TpOIntegracaoOid, Valor = v.Valor ?? "" }).ToList());
            }
            catch (Exception ex)
            {
                return ObterResultadoOperacaoParaExcecao<List<ValorIntegracaoTpOOutput>>.Obter(ex);
            }
        }
    }
}
