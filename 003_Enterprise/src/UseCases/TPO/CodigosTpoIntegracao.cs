namespace Enterprise.UseCases.TPO
{
    /// <summary>
    /// OIDs of TPO integrations (TPOINTEGRACAO) the code reads by name. The tree does not hold the
    /// value of HISTORICO_TESOURARIA: this is this program's own row.
    /// </summary>
    public enum CodigosTpoIntegracao
    {
        HISTORICO_TESOURARIA = 30000
    }
}
