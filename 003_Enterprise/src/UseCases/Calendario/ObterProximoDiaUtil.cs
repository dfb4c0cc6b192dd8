using Enterprise.DB;
using Enterprise.UseCases.Parametro;
using Enterprise.Utils;

namespace Enterprise.UseCases.Calendario;

public record ObterProximoDiaUtilInput
{
    public DateTime Data { get; set; }
    public int FilialOid { get; set; }
    /// <summary>Receivable or payable; both follow the branch's calendar.</summary>
    public bool ContaReceber { get; set; }
}

public record ObterProximoDiaUtilOutput
{
    public DateTime DiaUtil { get; set; }
}

/// <summary>
/// The first business day on or after Data for the branch: not a Saturday or Sunday and not a
/// day of the branch's current calendar (parameter CALENDARIO_CORRENTE) or of its parent
/// calendars. A business day comes back unchanged.
/// </summary>
public class ObterProximoDiaUtil
{
    public ResultadoOperacao<ObterProximoDiaUtilOutput> Executar(ObterProximoDiaUtilInput input, EnterpriseDBContext dbContext)
    {
        try
        {
            var calendarios = _ObterCadeiaCalendarios(input.FilialOid, dbContext);
            var data = input.Data.Date;
            while (data.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday
                   || dbContext.DiasDiferentes.Any(p => calendarios.Contains(p.OidCalendario) && p.Data.Value.Date == data))
            {
                data = data.AddDays(1);
            }

            return ResultadoOperacao<ObterProximoDiaUtilOutput>.Sucesso(new ObterProximoDiaUtilOutput { DiaUtil = data });
        }
        catch (Exception ex)
        {
            return ObterResultadoOperacaoParaExcecao<ObterProximoDiaUtilOutput>.Obter(ex);
        }
    }

    private static List<int> _ObterCadeiaCalendarios(int filialOid, EnterpriseDBContext dbContext)
    {
        var valor = new ObterParametros().Executar(new ObterParametroInput
        {
            NomeInterno = Enterprise.Utils.Parametros.NucleoComum.Filial.CALENDARIO_CORRENTE,
            OidItem = filialOid
        }, dbContext, true).RBang()?.Valor;

        var cadeia = new List<int>();
        var calendarioOid = int.TryParse(valor, out var oid) ? oid : EnterpriseDBContext.PADRAO_ENTIDADE;
        while (calendarioOid > EnterpriseDBContext.PADRAO_ENTIDADE && !cadeia.Contains(calendarioOid))
        {
            cadeia.Add(calendarioOid);
            calendarioOid = dbContext.Calendarios.Where(p => p.Oid == calendarioOid).Select(p => p.OidCalendarioPai).FirstOrDefault();
        }

        return cadeia;
    }
}
