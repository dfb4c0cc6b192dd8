// Names (NomeInterno) of the settings read through Enterprise.UseCases.Parametro.ObterParametros,
// grouped by module and by the kind of item the setting belongs to. The modules are namespaces
// (callers import them), except NucleoComum, a class, since a caller that imports
// Enterprise.Utils.Parametros names it (NucleoComum.Geral...).
namespace Enterprise.Utils.Parametros
{
    public static class NucleoComum
    {
        public static class Geral
        {
            public const string FORMATO_ITEM_EXTERNO_TEXTO = "FORMATO_ITEM_EXTERNO_TEXTO";
        }

        public static class Filial
        {
            public const string CALENDARIO_CORRENTE = "CALENDARIO_CORRENTE";
        }
    }
}

namespace Enterprise.Utils.Parametros.NucleoComercial
{
    public static class Empresa
    {
        public const string ADOTAR_MONTAGEM_CARGA_COMPLETA = "ADOTAR_MONTAGEM_CARGA_COMPLETA";
    }
}

namespace Enterprise.Utils.Parametros.ContasPagar
{
    public static class Fornecedor
    {
        public const string PAGAMENTO_AGRUPADO_DIAS_PGTO = "PAGAMENTO_AGRUPADO_DIAS_PGTO";
        public const string PAGAMENTO_AGRUPADO_DATA_EMISSAO_CHEGADA_VENCIMENTO = "PAGAMENTO_AGRUPADO_DATA_EMISSAO_CHEGADA_VENCIMENTO";
    }
}

namespace Enterprise.Utils.Parametros.ControleDeEstoque
{
    public static class Empresa
    {
        public const string CHAVE_MOVIMENTACAO_ESTOQUE = "CHAVE_MOVIMENTACAO_ESTOQUE";
    }
}

namespace Enterprise.Utils.Parametros.SistemaVendas
{
    public static class Empresa
    {
        public const string CONTROLE_LOTE_TONALIDADE = "CONTROLE_LOTE_TONALIDADE";
    }

    public static class Filial
    {
        public const string EMITIR_UMA_NF_POR_PEDIDO_TRANSFERENCIA = "EMITIR_UMA_NF_POR_PEDIDO_TRANSFERENCIA";
    }
}
