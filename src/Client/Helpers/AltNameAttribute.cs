/*
 * Gives a property an alternate dictionary key that SerializableHelper matches before the
 * property's own name.
 */
namespace Briraria.Carma.Cryptography.Client.Helpers;

[AttributeUsage(AttributeTargets.Property)]
public class AltNameAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}
