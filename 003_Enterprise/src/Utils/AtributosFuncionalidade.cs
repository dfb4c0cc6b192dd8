// Attributes that describe a use case as a feature of a module (ReprocessarImportacaoXmlNotaFiscal).
// They live in the top-level namespace Utils, the one that file imports: under Enterprise they would
// make the controllers' [Route("api/[controller]")] ambiguous with ASP.NET Core's. Nothing reads them
// in this program: their arguments stay in the metadata only.
namespace Utils;

/// <summary>The modules that features belong to, named with nameof in [Module].</summary>
public static class NotasFiscais { }

[AttributeUsage(AttributeTargets.Class)]
public class ModuleAttribute : Attribute
{
    public ModuleAttribute(string nome) { }
}

/// <summary>The feature's route name and the use case it belongs to (its input and output records name the use case only).</summary>
[AttributeUsage(AttributeTargets.Class)]
public class RouteAttribute : Attribute
{
    public RouteAttribute(string nome, Type useCase) { }
    public RouteAttribute(Type useCase) { }
}

[AttributeUsage(AttributeTargets.Class)]
public class FuncionalidadeAttribute : Attribute
{
    public FuncionalidadeAttribute(string descricao) { }
}

[AttributeUsage(AttributeTargets.Class)]
public class FuncionalidadeHabilitadaPadraoAttribute : Attribute
{
    public FuncionalidadeHabilitadaPadraoAttribute(bool habilitada) { }
}
