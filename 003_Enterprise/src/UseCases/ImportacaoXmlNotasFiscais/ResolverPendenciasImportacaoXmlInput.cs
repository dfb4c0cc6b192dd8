/*
 * Request to resolve one pendência; validation requires IdPendencia above zero and at least one
 * detail.
 */
using System.Collections.Generic;

namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais;

public record ResolverPendenciasImportacaoXmlInput
{
    #region Propriedades
    public int IdPendencia { get; set; }
    public List<ResolverPendenciasImportacaoXmlDetalheInput> Detalhes { get; set; }
    #endregion Propriedades
}
