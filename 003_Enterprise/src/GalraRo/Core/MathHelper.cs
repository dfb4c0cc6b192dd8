namespace GalraRo.Core;

public static class MathHelper
{
    /// <summary>Arredonda para o número de casas, com o meio para longe do zero (0,125 → 0,13).</summary>
    public static decimal Arredondar(this decimal valor, int casas) => Math.Round(valor, casas, MidpointRounding.AwayFromZero);
}
