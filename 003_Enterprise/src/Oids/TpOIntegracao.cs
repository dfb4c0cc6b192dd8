namespace Enterprise.Oids;

/// <summary>
/// OIDs of the TpO integrations (TPOINTEGRACAO) that the XML importers ask for. DEDUZICUSTO is asked
/// for where the other importers ask for 37579 (the note's finNFe for the NF-e ones);
/// ImportarXmlNFeEnergiaEletrica does not read its value.
/// </summary>
public static class TpOIntegracao
{
    public const int INTEGRARFATURAMENTO = 16100;
    public const int DEDUZICUSTO = 37579;
    public const int INTEGRARLIVROSFISCAIS = 16101;
    public const int INTEGRARCONTAPAGAR = 16130;
    public const int CONTABILIDADEGERAL = 8987;
    public const int CFODEFAULT = 15890;
}
