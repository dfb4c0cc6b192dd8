using System;
using System.Linq;
using System.Text.RegularExpressions;
using Enterprise.DB;
using Enterprise.UseCases.TPO;
using Enterprise.Utils;

namespace Enterprise.UseCases.Historico
{
    /// <summary>
    /// Obter o histórico da tesouraria a partir do TPO
    /// </summary>
    public class ObterHistoricoTesouraria
    {
        /// <summary>
        /// Método para obter o OID do histórico a partir do TPO
        /// </summary>
        /// <param name = "oidTpo" >Oid do TPO da tesouraria</param>
        /// <param name = "dbContext" > A conexão com o banco de dados</param>
        /// <returns>O OID do histórico</returns>
        private readonly Func<int, CodigosTpoIntegracao, EnterpriseDBContext, int> _ObterOidHistoricoTesouraria = new Memoize<int, CodigosTpoIntegracao, EnterpriseDBContext, int>(new Func<int, CodigosTpoIntegracao, EnterpriseDBContext, int>((oidTpo, tipo, dbContext) =>
        {
            // --> INICIO INTELIGENCIA DE NEGOCIO
            int valorPadrao = 7;

            // The lookup result is memoized per (TPO oid, integration type, context) triple, so a
            // changed integration value is not seen again for the same arguments.
            ObterValorIntegracaoTpO obterValorIntegracaoTpO = new ObterValorIntegracaoTpO();
            ObterValorIntegracaoTpOInput obterValorIntegracaoTpOInput = new ObterValorIntegracaoTpOInput()
            {
                OidTpoIntegracao = (int)tipo,
                TpoOid = oidTpo
            };
            string valor = obterValorIntegracaoTpO.Executar(obterValorIntegracaoTpOInput, dbContext, true).Resultado?.Valor;

            // Falls back to 7 when the integration value is missing, blank or not an integer, e.g.
            // "abc" yields 7 and "12" yields 12.
            if (!String.IsNullOrWhiteSpace(valor) && Int32.TryParse(valor, out int valorConvertido))
            {
                valorPadrao = valorConvertido;
            }

            return valorPadrao;
            // --> FIM INTELIGENCIA DE NEGOCIO
        }))._();

        /// <summary>
        /// Metodo para obter o texto do histórico da tesouraria
        /// </summary>
        /// <param name="oidHistorico">OID do histórico</param>
        /// <param name="dbContext">A conexão com o banco de dados</param>
        /// <returns></returns>
        private readonly Func<int, EnterpriseDBContext, string> _ObterHistoricoTesouraria = new Memoize<int, EnterpriseDBContext, string>(new Func<int, EnterpriseDBContext, string>((oidHistorico, dbContext) =>
        {
            string historico = String.Empty;

            // Oids of 7 or below never hit the database and give an empty text, so the default 7
            // always produces an empty history.
            if (oidHistorico > 7)
            {
                // Take(1) keeps SingleOrDefault from throwing when duplicate oids exist; a missing
                // row gives an empty string, not null.
                historico = dbContext.Historicos.Where(x => x.Oid == oidHistorico).Select(x => x.Texto).Take(1).SingleOrDefault() ?? string.Empty;
            }

            return historico;
        }))._();

        /// <summary>
        /// Obter o histórico da tesouraria a partir do TPO
        /// </summary>
        public ResultadoOperacao<ObterHistoricoTesourariaOutput> Executar(ObterHistoricoTesourariaInput dados)
        {
            try
            {
                // Both lookups are memoized, so repeated calls with the same TPO and context reuse
                // the first result.
                int oidHistorico = _ObterOidHistoricoTesouraria(dados.TpoOid, CodigosTpoIntegracao.HISTORICO_TESOURARIA, dados.DbContext);

                string historico = _ObterHistoricoTesouraria(oidHistorico, dados.DbContext);

                // Substituir as propriedades se existir
                if (!String.IsNullOrWhiteSpace(historico) && null != dados.Propriedades)
                {
                    // The lazy match stops at the first closing brace, e.g. "Pgto {Numero} de
                    // {Data}" yields the keys Numero and Data.
                    MatchCollection matchs = Regex.Matches(historico, @"\{(.*?)\}");
                    if (matchs?.Count > 0)
                    {
                        foreach (Match match in matchs)
                        {
                            string matchValue = match.Groups[1].Value;
                            string valorPropriedade = dados.Propriedades.Obter(matchValue);
                            // Placeholders with no value or a blank value stay in the text as
                            // written, braces included.
                            if (!String.IsNullOrWhiteSpace(valorPropriedade))
                            {
                                // Replace swaps every occurrence of the placeholder, so a repeated
                                // key is filled on its first match and later matches find nothing
                                // left.
                                historico = historico.Replace("{" + matchValue + "}", valorPropriedade);
                            }
                        }
                    }
                }

                ObterHistoricoTesourariaOutput retorno = new ObterHistoricoTesourariaOutput()
                {
                    HistoricoOid = oidHistorico,
                    Historico = historico
                };

                return new ResultadoOperacao<ObterHistoricoTesourariaOutput>
                {
                    Resultado = retorno,
                    Status = StatusOperacao.SUCESSO,
                };
            }
            catch (Exception ex)
            {
                // Any exception becomes a failed result instead of propagating to the caller.
                return Utils.ObterResultadoOperacaoParaExcecao<ObterHistoricoTesourariaOutput>.Obter(ex);
            }
        }
    }
}
