/*
 * Resolves a unit-of-measure string from an NF-e XML to a row of UNIDADE_R. Executar checks the
 * input, then builds a parameterised query matching SIMBOLO, optionally narrowed to the product's
 * three units. If nothing matches, it retries through ADITIVO values linked to a unit. A single
 * hit is returned and anything else yields an empty output. The database context is kept in a
 * field that Executar sets, so the lookup depends on that call happening first.
 */
using Enterprise.DB;
using Enterprise.Utils;
using Enterprise.Validacoes;

namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais;

public record ObterUnidadeProdutoXmlNFeInput
{
    public string UnidadeXml { get; set; }
    public string Unidade1 { get; set; }
    public string Unidade2 { get; set; }
    public string Unidade3 { get; set; }
}

public record ObterUnidadeProdutoXmlNFeOutput
{
    public int Oid { get; set; }
    public string Simbolo { get; set; }
    public string Nome { get; set; }
}

public class ObterUnidadeProdutoXmlNFe
{
    /// <summary>
    /// Set on each Executar call and read later by _ContinuarAposValidacoes instead of being passed
    /// as a parameter.
    /// </summary>
    private EnterpriseDBContext _dbContext { get; set; }

    public ResultadoOperacao<ObterUnidadeProdutoXmlNFeOutput> Executar( ObterUnidadeProdutoXmlNFeInput input, EnterpriseDBContext dbContext )
    {
        _dbContext = dbContext;

        // Hands the validation and lookup steps to ExecutarParaObterResultadoOperacao as lambdas,
        // and that call's result becomes the ResultadoOperacao returned here.
        return ExecutarParaObterResultadoOperacao.Executar( input
                                                          , _ => { return _ExecutarValidacoes( input ); }
                                                          , _ => { return _ContinuarAposValidacoes( input ); } );
    }

    /// <summary>
    /// Rejects a null input or a blank UnidadeXml, with its own message for each rule.
    /// </summary>
    private ResultadoValidacao<bool> _ExecutarValidacoes( ObterUnidadeProdutoXmlNFeInput input ) =>
        new PipelineValidacoes<bool>( true )
           .Adicionar( _ => input != null, resultado: "Input não foi informado." )
           .Adicionar( _ => !string.IsNullOrWhiteSpace( input.UnidadeXml ), resultado: "Informe a unidade no XML." )
           .Executar();

    private ObterUnidadeProdutoXmlNFeOutput _ContinuarAposValidacoes( ObterUnidadeProdutoXmlNFeInput input )
    {
        SqlTextBuilder builder = new SqlTextBuilder();
        builder.Adicionar( "SELECT Oid, Simbolo, Nome " )
               .Adicionar( "FROM UNIDADE_R" )
               .Adicionar( "WHERE SIMBOLO = CAST(@UNIDXML AS VARCHAR(254))" ) // PostGreSQL - Compatibilidade
               .AdicionarParametro( "@UNIDXML", input.UnidadeXml );

        // Concatenating nulls gives an empty string, so the filter is skipped only when all three
        // units are null or blank. For example, Unidade1 "UN" with the others null adds the filter
        // and binds "" for the missing two.
        if ( !string.IsNullOrWhiteSpace( input.Unidade1 + input.Unidade2 + input.Unidade3 ) )
        {
            builder.Adicionar( "AND SIMBOLO IN ( CAST(@UNID1 AS VARCHAR(254)), CAST(@UNID2 AS VARCHAR(254)), CAST(@UNID3 AS VARCHAR(254)) ) " )
                   .AdicionarParametro( "@UNID1", input.Unidade1 ?? "" )
                   .AdicionarParametro( "@UNID2", input.Unidade2 ?? "" )
                   .AdicionarParametro( "@UNID3", input.Unidade3 ?? "" );
        }

        var resultadoBusca = builder.BuscarDados<ObterUnidadeProdutoXmlNFeOutput>( _dbContext, false, false );
        // Fallback: matches the XML text against ADITIVO.SVALOR rows with RDEFINICAO 36743 and
        // returns the linked unit, keeping the same optional unit filter.
        if ( resultadoBusca.Count == 0 )
        {
            builder.Limpar( false );
            builder.Adicionar( "SELECT U.Oid, U.Simbolo, U.Nome " )
                   .Adicionar( "FROM UNIDADE_R U" )
                   .Adicionar( " JOIN ADITIVO A ON U.OID = A.RITEM AND A.RDEFINICAO = 36743" )
                   .Adicionar( "WHERE A.SVALOR = CAST(@UNIDXML AS VARCHAR(254))" ) // PostGreSQL - Compatibilidade
                   .AdicionarParametro( "@UNIDXML", input.UnidadeXml );

            if ( !string.IsNullOrWhiteSpace( input.Unidade1 + input.Unidade2 + input.Unidade3 ) )
            {
                builder.Adicionar( "AND U.SIMBOLO IN ( CAST(@UNID1 AS VARCHAR(254)), CAST(@UNID2 AS VARCHAR(254)), CAST(@UNID3 AS VARCHAR(254)) ) " )
                       .AdicionarParametro( "@UNID1", input.Unidade1 ?? "" )
                       .AdicionarParametro( "@UNID2", input.Unidade2 ?? "" )
                       .AdicionarParametro( "@UNID3", input.Unidade3 ?? "" );
            }

            resultadoBusca = builder.BuscarDados<ObterUnidadeProdutoXmlNFeOutput>( _dbContext, false, false );
        }

        // Zero matches and several matches both give a new output with Oid 0 and null strings.
        if ( resultadoBusca.Count == 1 )
            return resultadoBusca[ 0 ];
        else
            return new ObterUnidadeProdutoXmlNFeOutput();
    }
}
