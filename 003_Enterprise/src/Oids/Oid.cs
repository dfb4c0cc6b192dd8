namespace Enterprise.Oids;

/// <summary>
/// OIDs of fixed rows of the database (categories, classifications, situations, additional data)
/// that the code names. ABERTO is the situation the XML importers give a new open payable (2347);
/// the other values are this program's own fixed rows.
/// </summary>
public static class Oid
{
    public static class Categoria
    {
        public const int GERAL = 10;
    }

    public static class Classificacao
    {
        public const int FINANCEIRA = 2320;
        public const int ADMINISTRADORA_CARTOES = 2321;

        public static class Endereco
        {
            public const int COMERCIAL = 2310;
        }

        public static class Financeiro
        {
            public const int DOCUMENTO_DE_ORIGEM_A_PAGAR = 2340;
        }
    }

    public static class Situacao
    {
        public const int ABERTO = 2347;
        // A receivable with nothing left to pay (LiquidarBoletoIntegracaoTecnoSpeed): this program's own row.
        public const int LIQUIDADO = 2348;
    }

    public static class DadoAdicional
    {
        public const int CODIGO_MUNICIPIO_IBGE = 2400;
    }
}
