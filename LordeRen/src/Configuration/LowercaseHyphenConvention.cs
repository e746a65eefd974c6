/*
 * Converts enum names between the upper-case underscore form of C# members and the lower-case
 * hyphen form used in YAML. It also supplies a type converter for enums marked with
 * BoundsCheckedYAMLEnumAttribute. The converter decides once per type whether it applies and
 * caches that answer. On read it accepts either a numeric ordinal or a hyphenated name, and on
 * write it emits the hyphenated name. ConfigHelper registers the converter on both its serializer
 * and its deserializer.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace LordeRen.Configuration;

internal sealed class ScreamingSnakeCaseConvention : INamingConvention
{
    private ScreamingSnakeCaseConvention() { }

    /// <summary>
    /// Example: "north-east" becomes "NORTH_EAST", and Reverse maps it back.
    /// </summary>
    public string Apply(string value)
    {
        return value.ToUpper().Replace('-', '_');
    }
    public string Reverse(string value)
    {
        return value.ToLower().Replace('_', '-');
    }

    public static readonly ScreamingSnakeCaseConvention Instance = new();
}

internal sealed class LowercaseHyphenConvention : INamingConvention
{
    private LowercaseHyphenConvention() { }

    /// <summary>
    /// Inverse of ScreamingSnakeCaseConvention: "NORTH_EAST" becomes "north-east".
    /// </summary>
    public string Apply(string value)
    {
        return value.ToLower().Replace('_', '-');
    }
    public string Reverse(string value)
    {
        return value.ToUpper().Replace('-', '_');
    }
    
    public static readonly LowercaseHyphenConvention Instance = new();
}

internal sealed class StrictYamlEnumConverter : IYamlTypeConverter
{
    private StrictYamlEnumConverter() { }

    public static readonly StrictYamlEnumConverter Instance = new();

    private const int _soft_cache_limit = 512;
    /// <summary>
    /// Maps each type seen to its highest allowed ordinal, or to null when the converter does not
    /// handle that type; null answers are cached too.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, int?> KnownInclusiveUpperBoundsCache = new();

    /// <returns>
    /// `null` if the provided type is not a supported enum type
    /// </returns>
    private static int? CheckInclusiveUpperBoundsCached(Type type)
    {
        if (KnownInclusiveUpperBoundsCache.TryGetValue(type, out int? inclusiveUpperBound))
        {
            return inclusiveUpperBound;
        }

        int? upperBound = null;
        // Only enum types carrying the marker attribute qualify; an enum with 3 members gets an
        // upper bound of 2.
        if (type.IsEnum && type.GetCustomAttributes(typeof(BoundsCheckedYAMLEnumAttribute), false).Length != 0)
        {
            upperBound = type.GetEnumValues().Length - 1;
        }

        // Writes and pruning run under this lock so only one thread prunes at a time, while the
        // lookup above runs without it.
        lock (KnownInclusiveUpperBoundsCache)
        {
            KnownInclusiveUpperBoundsCache[type] = upperBound;

            // Clear the cache if it reaches the "soft-capped" cache limit by
            // Removing all cached entries that did not pass the type check
            if (KnownInclusiveUpperBoundsCache.Count > _soft_cache_limit)
            {
                // Only null entries are evicted, so bounds for supported enums stay cached however
                // many types are seen.
                foreach (var kv in KnownInclusiveUpperBoundsCache.Where(kv => kv.Value is null))
                {
                    KnownInclusiveUpperBoundsCache.Remove(kv.Key, out _);
                }
            }
        }

        return upperBound;
    }

    public bool Accepts(Type type)
    {
        return CheckInclusiveUpperBoundsCached(type) is not null;
    }

    public object? ReadYaml(IParser parser, Type type, ObjectDeserializer rootDeserializer)
    {
        int? inclusiveUpperBound = CheckInclusiveUpperBoundsCached(type);
        if (inclusiveUpperBound is null)
        {
            throw new ArgumentException("Unsupported type: " + type.FullName, nameof(type));
        }
        
        // The value must be a scalar; Consume throws when the next event is anything else.
        string tokenValue = parser.Consume<Scalar>().Value;

        // If the token is a number, assume it is an enum ordinal and return the corresponding enum value
        bool ordinalParseSuccess = Int32.TryParse(tokenValue, out int ordinal);
        // For a 3-member enum, "1" returns the second declared value and "3" throws.
        if (ordinalParseSuccess)
        {
            if (ordinal < 0 || ordinal > inclusiveUpperBound)
            {
                throw new InvalidOperationException($"Ordinal '{ordinal}' is out of range for enum type: {type.FullName} (Highest Value: {inclusiveUpperBound})");
            }

            return type.GetEnumValues().GetValue(ordinal);
        }

        // Token "north-east" is compared as "NORTH_EAST", so it must match that form of a member
        // name exactly.
        var screamingSnakeToken = ScreamingSnakeCaseConvention.Instance.Apply(tokenValue);
        var names = Enum.GetNames(type);
        for (var i = 0; i < names.Length; i++)
        {
            if (names[i] != screamingSnakeToken)
            {
                continue;
            }

            return type.GetEnumValues().GetValue(i);
        }

        throw new InvalidOperationException("Failed to parse token as an enum of type: " + type.FullName);
    }

    public void WriteYaml(IEmitter emitter, object? value, Type type, ObjectSerializer serializer)
    {
        if (value is null)
        {
            throw new ArgumentException("`value` cannot be `null`!", nameof(value));
        }

        int? inclusiveUpperBound = CheckInclusiveUpperBoundsCached(type);
        if (inclusiveUpperBound is null)
        {
            throw new ArgumentException("Unsupported type: " + type.FullName, nameof(type));
        }

        // The ordinal must lie between 0 and the upper bound, the same range ReadYaml accepts.
        int ordinal = (int)value;
        if (ordinal < 0 || ordinal > inclusiveUpperBound)
        {
            throw new InvalidOperationException($"Ordinal '{ordinal}' is out of range for enum type: {type.FullName} (Highest Value: {inclusiveUpperBound})");
        }

        var name = Enum.GetNames(type)[ordinal];
        // Name "NORTH_EAST" is written as "north-east", which ReadYaml's name lookup turns back
        // into the same member.
        var trueToken = LowercaseHyphenConvention.Instance.Apply(name);

        emitter.Emit(new Scalar(trueToken));
    }
}
