/*
 * Result: whether the whole pendência is now resolved and, only then, when it closed.
 */
using System;

namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais;

public record ResolverPendenciasImportacaoXmlOutput
{
    #region Propriedades
    public bool TotalmenteResolvido { get; set; }
    public Nullable<DateTime> ResolvidoTotalmenteEm { get; set; }
    #endregion Propriedades
}
