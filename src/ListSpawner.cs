using Godot;
using System;
using System.Collections.Generic;

namespace Calbemex;

public static class ListSpawner
{
    /// <summary>
    /// Clears all existing children from <paramref name="container"/> (including any
    /// scene-authored placeholders), then instantiates <paramref name="scene"/> for
    /// every item in <paramref name="data"/>, adding each instance to the container
    /// and passing it to <paramref name="configure"/> to populate its nodes.
    /// </summary>
    /// <typeparam name="TNode">The root node type of the item scene.</typeparam>
    /// <typeparam name="TData">The data type used to populate each instance.</typeparam>
    public static void Populate<TNode, TData>(
        Container container,
        PackedScene scene,
        IEnumerable<TData> data,
        Action<TNode, TData> configure)
        where TNode : Node
    {
        // QueueFree defers deletion to the end of the frame, so old children are still in the
        // container while the new ones are added.
        foreach (var child in container.GetChildren())
        {
            child.QueueFree();
        }

        foreach (var item in data)
        {
            var instance = scene.Instantiate<TNode>();
            container.AddChild(instance);
            // configure runs after AddChild, so the instance's _Ready has already resolved its
            // nodes when it is populated.
            configure(instance, item);
        }
    }
}
