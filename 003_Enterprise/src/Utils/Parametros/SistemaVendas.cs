namespace Enterprise.Utils.Parametros.SistemaVendas;

/// <summary>Nomes internos (NomeInterno) dos parâmetros do sistema de vendas, por empresa.</summary>
public static class Empresa
{
    public const string CONTROLE_LOTE_TONALIDADE = "CONTROLE_LOTE_TONALIDADE";
}

/// <summary>Nomes internos (NomeInterno) dos parâmetros do sistema de vendas, por filial.</summary>
public static class Filial
{
    public const string EMITIR_UMA_NF_POR_PEDIDO_TRANSFERENCIA = "EMITIR_UMA_NF_POR_PEDIDO_TRANSFERENCIA";
}
