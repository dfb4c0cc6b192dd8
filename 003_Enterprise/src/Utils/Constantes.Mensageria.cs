/*
 * Lists, for each messaging event, the masks its templates may contain, as
 * TiposEventosModeloMensagem values keyed by the event's internal name. Most events draw on three
 * shared arrays, each built on the one before: the basic masks, the order masks (Numero Pedido
 * first) and the invoice masks.
 */
namespace Enterprise.Utils;

public static partial class Constantes
{
    public static class Mensageria
    {
        /// <summary>
        /// The events that have message templates, each with the masks EnfileirarMensagens fills for
        /// it. Template validation (ModeloMensagemUtils) reads these public static fields.
        /// </summary>
        public static class ModelosMensagens
        {
            /// <summary>
            /// Static initialisers run in textual order, so _Basicas must stay above _Pedido, and
            /// _Pedido above _NotaFiscal. If either were moved below, the spread would read a null
            /// array and type initialisation would throw.
            /// </summary>
            private static readonly string[] _Basicas = ["Nome Cliente", "Nome Fantasia Empresa", "Nome Fantasia Filial"];
            private static readonly string[] _Pedido = ["Numero Pedido", .. _Basicas];
            /// <summary>
            /// Gives eight masks: Numero Pedido, the three basic masks, then XML_NotaFiscal and the
            /// invoice number, series and value masks.
            /// </summary>
            private static readonly string[] _NotaFiscal = [.. _Pedido, "XML_NotaFiscal", "Numero Nota Fiscal", "Serie Nota Fiscal", "Valor Nota Fiscal"];

            public static readonly TiposEventosModeloMensagem VendaConfirmada = new("VENDA_CONFIRMADA", _Pedido);
            public static readonly TiposEventosModeloMensagem MontagemDeCarga = new("MONTAGEM_DE_CARGA", _Pedido);
            public static readonly TiposEventosModeloMensagem NotaFiscalEmRotaEntrega = new("NOTA_FISCAL_EM_ROTA_ENTREGA", _NotaFiscal);
            public static readonly TiposEventosModeloMensagem ConfirmacaoEntregaTodosItens = new("CONFIRMACAO_ENTREGA_TODOS_ITENS", _NotaFiscal);
            public static readonly TiposEventosModeloMensagem ConfirmacaoEntregaAlgunsItens = new("CONFIRMACAO_ENTREGA_ALGUNS_ITENS", _NotaFiscal);
            public static readonly TiposEventosModeloMensagem ConfirmacaoEntregaNenhumItem = new("CONFIRMACAO_ENTREGA_NENHUM_ITEM", _NotaFiscal);
            public static readonly TiposEventosModeloMensagem NotaFiscalVendaEmitida = new("NOTA_FISCAL_VENDA_EMITIDA", _NotaFiscal);
            public static readonly TiposEventosModeloMensagem NotaFiscalVendaCancelada = new("NOTA_FISCAL_VENDA_CANCELADA", _NotaFiscal);
            public static readonly TiposEventosModeloMensagem Aniversario = new("ANIVERSARIO", _Basicas);
            /// <summary>
            /// This event has its own list: nine receivable masks followed by the three basic ones,
            /// twelve in all.
            /// </summary>
            public static readonly TiposEventosModeloMensagem ContaAReceberAVencer = new("CONTAARECEBER_A_VENCER",
                ["Numero Conta A Receber", "Vencimento", "Valor Original", "Saldo", "Numero Pedido", "Serie Conta A Receber",
                 "Total Titulos", "Total Valor Original", "Total Saldo", .. _Basicas]);
        }
    }
}

/// <summary>A messaging event (EventoMensageria.NomeInterno) and the masks its templates may use.</summary>
public class TiposEventosModeloMensagem
{
    public TiposEventosModeloMensagem(string nomeInterno, IEnumerable<string> mascaras)
    {
        this.nomeInterno = nomeInterno;
        // ToList copies the masks, so events built from the same shared array each hold a separate
        // list, and changing one leaves the others alone.
        Mascaras = mascaras.ToList();
    }

    public string nomeInterno { get; }
    public List<string> Mascaras { get; }
}
