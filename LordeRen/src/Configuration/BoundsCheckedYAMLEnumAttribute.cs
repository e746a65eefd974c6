/*
 * Marker attribute: StrictYamlEnumConverter only handles enums that carry it.
 */
using System;

namespace LordeRen.Configuration;

[AttributeUsage(AttributeTargets.Enum)]
internal sealed class BoundsCheckedYAMLEnumAttribute : Attribute
{
    // Intentionally left empty
}
