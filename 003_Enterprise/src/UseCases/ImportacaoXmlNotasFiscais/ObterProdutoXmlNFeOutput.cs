/*
 * Holds every catalog product matched for one NFe item and the one picked from them.
 */
using System.Collections.Generic;

namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais
{
    public record ObterProdutoXmlNFeOutput
    {
        public ProdutoLocalizadoXml ProdutoEscolhido { get; set; }

        public List<ProdutoLocalizadoXml> ProdutosLocalizados { get; set; }

    }
}
