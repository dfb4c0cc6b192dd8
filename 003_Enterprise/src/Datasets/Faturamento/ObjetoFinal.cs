/*
 * A sealed data holder with one settable property per value and no logic, so nothing here fills or
 * validates it. DataEmissao and DataCarga are nullable and can stay null when a date is missing.
 * Unset numbers default to zero and unset strings to null.
 */
using System;
using Enterprise.DB;

namespace Enterprise.Datasets.Faturamento
{
    public sealed class ObjetoFinal
    {
        public string NumeroNota { get; set; }
        public int NumeroOrdem { get; set; }
        public DateTime? DataEmissao { get; set; }
        public string Serie { get; set; }
        public decimal ValorNotaFiscalCheque { get; set; }
        public decimal ValorContabil { get; set; }
        public string Filial { get; set; }
        public string Cfo { get; set; }
        public int NumeroPedido { get; set; }
        public string CodigoVendedor { get; set; }
        public string CodigoTransportadora { get; set; }
        public string NumeroTpo { get; set; }
        public string NomeTpo { get; set; }
        public string NomeFantasia { get; set; }
        public string RazaoSocial { get; set; }
        public string CfoIni { get; set; }
        public DateTime? DataCarga { get; set; }
    }
}
