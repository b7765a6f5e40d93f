/*
 * Wraps a sample object in a new PropertyTree and returns it as an IPropertyTree.
 */
namespace ElviLor.Enc.Net.UI.Models;

public static class PropertyNodeBuilder
{
    public static IPropertyTree CreateNode(object sample) =>
        new PropertyTree(sample);
}
