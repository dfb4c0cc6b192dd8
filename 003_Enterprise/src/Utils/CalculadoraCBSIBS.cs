namespace Enterprise.Utils;

/// <summary>Rates of CBS and IBS (tax reform) derived from what an XML document gives.</summary>
public static class CalculadoraCBSIBS
{
    /// <summary>The rate columns (DADOSITEMTRIBUTOS) keep 4 decimal places.</summary>
    private const int CASAS_ALIQUOTA = 4;

    /// <summary>
    /// The rate (percentage) that gives the value on the base: 9 on 1000 gives 0.9. Null without a
    /// positive base or a value. casasDecimais 0 keeps the 4 places of the rate columns.
    /// </summary>
    public static decimal? CalcularAliquotaImpostoPorValor(decimal? baseCalculo, decimal? valor, int casasDecimais = 0)
    {
        if (!(baseCalculo > 0) || valor == null)
            return null;

        return Math.Round(valor.Value / baseCalculo.Value * 100, casasDecimais > 0 ? casasDecimais : CASAS_ALIQUOTA, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// The rate after its reduction percentage: 0.9 reduced by 60% gives 0.36. Null without a rate.
    /// casasDecimais 0 keeps the 4 places of the rate columns.
    /// </summary>
    public static decimal? CalcularAliquotaEfetiva(decimal? aliquota, decimal? percentualReducao, int casasDecimais = 0)
    {
        if (aliquota == null)
            return null;

        return Math.Round(aliquota.Value * (1 - (percentualReducao ?? 0) / 100), casasDecimais > 0 ? casasDecimais : CASAS_ALIQUOTA, MidpointRounding.AwayFromZero);
    }
}
