using Enterprise.DB;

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
    /// The values of several TpO integrations for one TpO, one ObterValorIntegracaoTpO per
    /// integration. An integration with no value for the TpO is left out of the list; the first
    /// failure is returned as it is.
    /// </summary>
    public class ObterValorIntegracoesTpO
    {
        public ResultadoOperacao<List<ValorIntegracaoTpOOutput>> Executar(ObterValorIntegracoesTpOInput input, EnterpriseDBContext dbContext, bool usarCache = true)
        {
            var valores = new List<ValorIntegracaoTpOOutput>();
            foreach (var oidIntegracao in input.TpOIntegracaoOid ?? [])
            {
                var resultado = new ObterValorIntegracaoTpO().Executar(new ObterValorIntegracaoTpOInput
                {
                    TpoOid = input.TpOOid,
                    OidTpoIntegracao = oidIntegracao
                }, dbContext, usarCache);

                if (resultado.Status != StatusOperacao.SUCESSO)
                    return ResultadoOperacao<List<ValorIntegracaoTpOOutput>>.Falha(resultado.Erro);

                // ObterValorIntegracaoTpO echoes the integration only when the TpO has a value for it.
                if (resultado.Resultado.TpOIntegracaoOid == oidIntegracao)
                    valores.Add(new ValorIntegracaoTpOOutput { TpOIntegracaoOid = oidIntegracao, Valor = resultado.Resultado.Valor });
            }

            return ResultadoOperacao<List<ValorIntegracaoTpOOutput>>.Sucesso(valores);
        }
    }
}
