/*
 * Request and response records for validating proposed solutions to a pending item: the input
 * pairs a pending id with per-detail values, and the output gives an overall flag plus a list of
 * per-detail results, each carrying an id, flag and message.
 */
using System.Collections.Generic;

namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais
{
    public record ValidarSolucaoPendenciaImportacaoXmlInput
    {
        public int IdPendencia { get; set; }
        public List<DetalhePendenciaImportacaoXmlValidarInput> DetalhesValidar { get; set; }
    }

    public record DetalhePendenciaImportacaoXmlValidarInput
    {
        public int IdPendenciaDetalhe { get; set; }
        public string ValorParaSolucao { get; set; }
    }

    public record ValidarSolucaoPendenciaImportacaoXmlOutput
    {
        public bool Validado { get; set; }
        public List<DetalhePendenciaImportacaoXmlValidarOutput> Validacoes { get; set; }
    }

    public record DetalhePendenciaImportacaoXmlValidarOutput
    {
        /// <summary>
        /// Has the same name and type as the input detail's id, so results can be matched to
        /// submitted details by this value.
        /// </summary>
        public int IdPendenciaDetalhe { get; set; }
        public bool Validado { get; set; }
        public string Mensagem { get; set; }
    }
}
