/*
 * Result shapes for a batched enqueue: a summary with the request id and item counts, one result
 * per item with its index, status and message, and for each item an optional list of channel and
 * id pairs.
 */
using System.Collections.Generic;

namespace Enterprise.UseCases.Mensageria
{
    /// <summary>
    /// Resultado batch do enfileiramento.
    /// </summary>
    public class EnfileirarMensagensOutput
    {
        public string RequestId { get; set; }

        public int TotalItens { get; set; }

        public int ItensProcessados { get; set; }

        public int ItensComSucesso { get; set; }

        public int ItensComErro { get; set; }

        public List<EnfileirarMensagemResultadoOutput> Resultados { get; set; }
    }

    /// <summary>
    /// Resultado por item.
    /// </summary>
    public class EnfileirarMensagemResultadoOutput
    {
        public int Indice { get; set; }

        public string? NomeInternoEvento { get; set; }

        public string Status { get; set; }

        /// <summary>
        /// Nullable, so an item result can carry no channel records at all.
        /// </summary>
        public List<EnfileirarMensagemCanalRegistroOutput>? IdsControleMensageria { get; set; }

        public string? Mensagem { get; set; }
    }

    public class EnfileirarMensagemCanalRegistroOutput
    {
        public string Canal { get; set; }

        public int Id { get; set; }
    }
}
