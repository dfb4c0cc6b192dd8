using System.Runtime.CompilerServices;
using Enterprise.DB;
using Enterprise.Utils;
using Microsoft.EntityFrameworkCore;

namespace Enterprise.UseCases.Parametro;

public record ObterParametroInput
{
    /// <summary>The setting's name, e.g. Enterprise.Utils.Parametros.NucleoComum.Filial.CALENDARIO_CORRENTE.</summary>
    public string NomeInterno { get; set; }
    /// <summary>The item (company, branch, supplier, category...) whose value is read.</summary>
    public int OidItem { get; set; }
    /// <summary>A branch code, for a branch's setting when OidItem is not given.</summary>
    public string CodigoFilial { get; set; }
}

public record ObterParametroOutput
{
    public string NomeInterno { get; set; }
    public string Valor { get; set; }
    public int OidItem { get; set; }
}

/// <summary>
/// Reads a setting of an item: its additional datum (ADITIVO) whose definition is named
/// NomeInterno. A setting with no value for the item succeeds with Valor null. With usarCache,
/// a value already read through the same context is not read again.
/// </summary>
public class ObterParametros
{
    private static readonly ConditionalWeakTable<EnterpriseDBContext, Dictionary<ObterParametroInput, ObterParametroOutput>> _cache = new();

    public ResultadoOperacao<ObterParametroOutput> Executar(ObterParametroInput input, EnterpriseDBContext dbContext, bool usarCache = true)
    {
        try
        {
            var lidos = _cache.GetOrCreateValue(dbContext);
            ObterParametroOutput output;
            lock (lidos)
            {
                if (!usarCache || !lidos.TryGetValue(input, out output))
                    lidos[input] = output = _Ler(input, dbContext);
            }
            return ResultadoOperacao<ObterParametroOutput>.Sucesso(output);
        }
        catch (Exception ex)
        {
            return ObterResultadoOperacaoParaExcecao<ObterParametroOutput>.Obter(ex);
        }
    }

    private static ObterParametroOutput _Ler(ObterParametroInput input, EnterpriseDBContext dbContext)
    {
        var oidItem = input.OidItem > 0 || string.IsNullOrWhiteSpace(input.CodigoFilial)
            ? input.OidItem
            : dbContext.Filiais.AsNoTracking().Where(f => f.CodigoFilial == input.CodigoFilial).Select(f => f.Oid).FirstOrDefault();

        var valor = dbContext.Aditivos.AsNoTracking()
            .Where(a => a.ItemOid == oidItem && a.DadoAdicional.Valor == input.NomeInterno)
            .Select(a => a.ValorTexto)
            .FirstOrDefault();

        return new ObterParametroOutput { NomeInterno = input.NomeInterno, OidItem = oidItem, Valor = valor };
    }
}

public interface IParametroRepository
{
    ResultadoOperacao<ObterParametroOutput> ObterParametro(ObterParametroInput input, EnterpriseDBContext dbContext);
}

/// <summary>The same read as ObterParametros, under the name AnexarPdfCelular uses.</summary>
public class ParametroRepository : IParametroRepository
{
    public ResultadoOperacao<ObterParametroOutput> ObterParametro(ObterParametroInput input, EnterpriseDBContext dbContext)
        => new ObterParametros().Executar(input, dbContext);
}
