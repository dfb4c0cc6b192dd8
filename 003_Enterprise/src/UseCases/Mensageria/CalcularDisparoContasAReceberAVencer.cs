using System;
using System.Globalization;

namespace Enterprise.UseCases.Mensageria
{
    /// <summary>
    /// Treats every diasVencimento days after the start date as a sending day.
    /// </summary>
    public static class CalcularDisparoContasAReceberAVencer
    {
        public const string VARIAVEL_DATA_INICIO = "DATA_INICIO_CONTAARECEBER_A_VENCER";
        public const string FORMATO_DATA_INICIO = "yyyy-MM-dd";

        public static CalcularDisparoContasAReceberAVencerOutput Executar(DateTime dataReferencia, DateTime dataInicio, int diasVencimento)
        {
            if (!EnfileirarContasAReceberAVencer.DiasVencimentoValido(diasVencimento))
            {
                throw new ArgumentOutOfRangeException(nameof(diasVencimento));
            }

            var dataReferenciaNormalizada = dataReferencia.Date;
            var dataInicioNormalizada = dataInicio.Date;
            // Before the start date, it is never a sending day, and the first send is the start
            // date itself.
            if (dataReferenciaNormalizada < dataInicioNormalizada)
            {
                return new CalcularDisparoContasAReceberAVencerOutput
                {
                    EhDiaDeDisparo = false,
                    ProximoDisparo = dataInicioNormalizada
                };
            }

            var diferenca = (dataReferenciaNormalizada - dataInicioNormalizada).Days;
            // Example: a start on the 1st, cycle 7, reference on the 10th gives a difference of 9
            // and a remainder of 2, so the next send is on the 15th.
            var restoDivisao = diferenca % diasVencimento;

            return new CalcularDisparoContasAReceberAVencerOutput
            {
                EhDiaDeDisparo = restoDivisao == 0,
                ProximoDisparo = restoDivisao == 0 ? dataReferenciaNormalizada : dataReferenciaNormalizada.AddDays(diasVencimento - restoDivisao)
            };
        }

        public static bool TentarConverterDataInicio(string valor, out DateTime dataInicio)
        {
            // Accepts only the exact yyyy-MM-dd format with invariant culture, after trimming;
            // null is treated as empty and fails.
            return DateTime.TryParseExact(
                (valor ?? string.Empty).Trim(),
                FORMATO_DATA_INICIO,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out dataInicio);
        }
    }
}
