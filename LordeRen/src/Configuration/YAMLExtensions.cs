using System;
using System.IO;
using System.Linq;
using LorroRo.Logging;
using YamlDotNet.RepresentationModel;
using YamlDotNet.Serialization;
using YamlDotNet.Core;

namespace LordeRen.Configuration;

internal static class YAMLExtensions
{
    private static Logger _logger => Entrypoint.Logger;

    /// <summary>
    /// Finds the absolute start index and end index of the provided YAML node tree (i.e contains child node)
    /// </summary>
    public static (int Start, int End) GetLength(this YamlNode node)
    {
        // For collections the span runs from the first child to the end of the last descendant,
        // found recursively, rather than the collection's own end mark. Empty collections and
        // scalars use their own start and end.
        switch (node)
        {
            case YamlScalarNode:
                // Intentionally does nothing (base behaviour)
                break;
            case YamlSequenceNode sequence:
                return sequence.Any() ? (Start: (int)sequence.First().Start.Index, GetLength(sequence.Last()).End) : (Start: (int)node.Start.Index, End: (int)node.End.Index);
            case YamlMappingNode mapping:
                return mapping.Any() ? (Start: (int)mapping.First().Key.Start.Index, GetLength(mapping.Last().Value).End) : (Start: (int)node.Start.Index, End: (int)node.End.Index);
            default:
                // Aliases and any other node type fall through here with a warning.
                _logger.Log("WARN", "Unknown YAML node type: " + node.GetType().FullName);
                // Returns the node's own span if the type is unknown (or known to not have any child nodes)
                break;
        }

        return (Start: (int)node.Start.Index, End: (int)node.End.Index);
    }

    /// <summary>
    /// Serializes an `object` (i.e C# `class`/`record class`) into a string with a specified number of indent spaces
    /// </summary>
    /// <returns>A serialized YAML node containing the same keys and values of the original root node, but indented</returns>
    public static string SerializeIndented(this ISerializer serializer, object graph, int spaces)
    {
        using var yamlStream = new StringWriter();
        // WithBestIndent sets the indentation step. SerializeConfig passes 4.
        var eventEmitter = new Emitter(yamlStream, new EmitterSettings().WithBestIndent(spaces));
        serializer.Serialize(eventEmitter, graph);
        return yamlStream.ToString();
    }
}
