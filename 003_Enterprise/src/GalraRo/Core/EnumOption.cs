/*
 * Holds one option's id, name, description and string value, all settable.
 */
namespace GalraRo.Core;

public class EnumOption
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public string Value { get; set; }
}
