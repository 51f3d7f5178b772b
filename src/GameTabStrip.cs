/*
 * Builds a horizontal strip of tab items from a shared scene and tracks which tab key is selected.
 * A user tap deselects the other tabs, updates SelectedKey and emits TabChanged. Programmatic
 * selection through AddTab or SelectTab updates the tabs without emitting. SelectedKey is "" when
 * the strip is empty.
 */
using System.Collections.Generic;
using Godot;

namespace Calbemex;
using SilverArc;

public partial class GameTabStrip : HBoxContainer
{
    [Signal] public delegate void TabChangedEventHandler(string key);
 
    private static readonly PackedScene TabItemScene = GD.Load<PackedScene>(
        "res://scenes/shared/tab_item.tscn");
 
    /// <summary>
    /// Tabs are kept in the order they were added.
    /// </summary>
    private readonly List<TabItem> _tabs = [];
    public  string SelectedKey { get; private set; } = "";
 
    // ── Public API ────────────────────────────────────────────────────────────────
 
    public void AddTab(string display, string key, Texture2D icon = null)
    {
        var tab = TabItemScene.Instantiate<TabItem>();
        AddChild(tab);
        tab.Configure(display, key, icon);
        tab.TabSelected += OnTabSelected;
        _tabs.Add(tab);
 
        // Select first tab by default
        if (_tabs.Count == 1)
        {
            // The first tab added is selected silently, with no TabChanged emitted.
            tab.Select();
            SelectedKey = key;
        }
    }
 
    public void SelectTab(string key)
    {
        foreach (var tab in _tabs)
        {
            // A key that matches no tab deselects every tab and leaves SelectedKey unchanged.
            // Duplicate keys select every matching tab.
            if (tab.TabKey == key) { tab.Select(); SelectedKey = key; }
            else
                tab.Deselect();
        }
    }
 
    public void ClearTabs()
    {
        foreach (var tab in _tabs)
        {
            // The handler is unhooked first because QueueFree only deletes the node later.
            tab.TabSelected -= OnTabSelected;
            tab.QueueFree();
        }
        _tabs.Clear();
        SelectedKey = "";
    }
 
    // ── Handlers ──────────────────────────────────────────────────────────────────
 
    private void OnTabSelected(TabItem selected)
    {
        foreach (var tab in _tabs)
            if (tab != selected) tab.Deselect();
 
        SelectedKey = selected.TabKey;
        // Only a user selection reaches this emit.
        EmitSignal(SignalName.TabChanged, SelectedKey);
    }
}
