using Godot;
using System.Collections.Generic;

namespace Calbemex;

/// <summary>
/// Horizontal tab bar (TabItems) + scrollable list slot. Tab content is managed by the host node.
/// </summary>
public partial class TabbedListPanel : VBoxContainer
{
    private HBoxContainer _tabRow;

    private readonly List<TabItem> _tabs = new();

    public VBoxContainer ListContent { get; private set; }

    [Signal] public delegate void TabChangedEventHandler(string key);

    public string SelectedKey { get; private set; } = "";

    /// <summary>
    /// Loaded once for all panels when the class is first used.
    /// </summary>
    private static readonly PackedScene TabItemScene = GD.Load<PackedScene>("res://scenes/shared/tab_item.tscn");

    public override void _Ready()
    {
        _tabRow = GetNode<HBoxContainer>("TabRow");
        ListContent = GetNode<VBoxContainer>("ScrollContainer/ListContent");
    }

    /// <summary>Add a tab button that emits TabChanged when selected. Icon is optional.</summary>
    public void AddTab(string display, string key, Texture2D icon = null)
    {
        var item = TabItemScene.Instantiate<TabItem>();
        _tabRow.AddChild(item);
        item.Configure(display, key, icon);
        item.TabSelected += OnTabSelected;
        _tabs.Add(item);
        // The first tab added becomes selected without emitting TabChanged.
        if (_tabs.Count == 1) { item.Select(); SelectedKey = key; }
    }

    /// <summary>Programmatically select a tab by key without firing TabChanged.</summary>
    public void SelectTab(string key)
    {
        foreach (var item in _tabs)
        {
            // A key that matches no tab deselects every tab and leaves SelectedKey unchanged.
            if (item.TabKey == key) { item.Select(); SelectedKey = key; }
            else item.Deselect();
        }
    }

    /// <summary>Remove all tabs (call before rebuilding tab list).</summary>
    public void ClearTabs()
    {
        foreach (var item in _tabs)
        {
            // The handler is detached here because freed items are only queued and could still
            // signal this frame.
            item.TabSelected -= OnTabSelected;
            item.QueueFree();
        }
        _tabs.Clear();
        SelectedKey = "";
    }

    private void OnTabSelected(TabItem selected)
    {
        // The clicked tab is not re-selected here; only the others are cleared.
        foreach (var item in _tabs)
            if (item != selected) item.Deselect();
        SelectedKey = selected.TabKey;
        EmitSignal(SignalName.TabChanged, SelectedKey);
    }
}
