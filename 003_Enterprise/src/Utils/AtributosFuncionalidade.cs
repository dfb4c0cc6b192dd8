// Attributes that describe a use case as a feature of a module (ReprocessarImportacaoXmlNotaFiscal).
// They live in the top-level namespace Utils, the one that file imports: under Enterprise they would
// make the controllers' [Route("api/[controller]")] ambiguous with ASP.NET Core's.
namespace Utils;

/// <summary>The modules that features belong to, named with nameof in [Module].</summary>
public static class NotasFiscais { }

[AttributeUsage(AttributeTargets.Class)]
public class ModuleAttribute(string nome) : Attribute
{
    public string Nome { get; } = nome;
}

/// <summary>The feature's route name and the use case it belongs to (its input and output records name the use case only).</summary>
[AttributeUsage(AttributeTargets.Class)]
public class RouteAttribute : Attribute
{
    public RouteAttribute(string nome, Type useCase) { Nome = nome; UseCase = useCase; }
    public RouteAttribute(Type useCase) { UseCase = useCase; }

    public string Nome { get; }
    public Type UseCase { get; }
}

[AttributeUsage(AttributeTargets.Class)]
public class FuncionalidadeAttribute(string descricao) : Attribute
{
    public string Descricao { get; } = descricao;
}

[AttributeUsage(AttributeTargets.Class)]
public class FuncionalidadeHabilitadaPadraoAttribute(bool habilitada) : Attribute
{
    public bool Habilitada { get; } = habilitada;
}
