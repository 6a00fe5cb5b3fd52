/*
 * Marks a property as an option, with an optional external name and a flag for nested sections.
 */
using System;

namespace Garrodex.MaxDb.Vss;

[AttributeUsage(AttributeTargets.Property)]
public sealed class OptionAttribute : Attribute
{
    public OptionAttribute(string? name = null)
    {
        Name = name;
    }

    public string? Name { get; set; }
    public bool IsSection { get; set; }
}
