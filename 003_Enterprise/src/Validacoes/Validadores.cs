namespace Enterprise.Validacoes;

public static partial class Validadores
{
    /// <summary>Válido quando uma das datas falta ou quando o início não passa do fim.</summary>
    public static bool ValidarPeriodo(DateTime? inicio, DateTime? fim, bool apenasData = true)
    {
        if (!inicio.HasValue || !fim.HasValue)
            return true;

        return apenasData ? inicio.Value.Date <= fim.Value.Date : inicio.Value <= fim.Value;
    }

    /// <summary>Válido quando nada foi informado ou quando todos os OIDs passam dos reservados (1 a 7).</summary>
    public static bool ValidarOIDs(int[]? oids) => oids == null || oids.All(oid => oid > 7);
}
