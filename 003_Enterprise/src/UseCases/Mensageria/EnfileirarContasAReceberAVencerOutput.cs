using System;

namespace Enterprise.UseCases.Mensageria
{
    public class EnfileirarContasAReceberAVencerOutput
    {
        public DateTime DataReferencia { get; set; }
        public int DiasVencimento { get; set; }
        public DateTime VencimentoAte { get; set; }
        public int TotalContasEncontradas { get; set; }
        public int TotalClientesEncontrados { get; set; }
        /// <summary>
        /// Customers found but skipped because they were already queued today; this plus
        /// ItensEnfileirados equals TotalClientesEncontrados.
        /// </summary>
        public int ItensIgnoradosJaEnfileirados { get; set; }
        public int ItensEnfileirados { get; set; }
        /// <summary>
        /// Stays null when nothing was queued.
        /// </summary>
        public EnfileirarMensagensOutput ResultadoEnfileiramento { get; set; }
    }
}
