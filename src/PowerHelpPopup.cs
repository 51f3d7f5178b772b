/*
 * Builds a modal power help overlay on demand. Show adds one canvas layer under the given parent
 * and stacks on it a dimmed backdrop and a bordered panel, which holds a title row and a
 * scrollable two-column grid that gets one BuildCard card per catalog entry. Every node hangs from
 * that layer, so freeing it through a backdrop click or the close button removes the whole popup.
 * Nothing is kept between calls, and each call builds a fresh layer.
 */
using Godot;

namespace Calbemex;

/// <summary>
/// Popup that lists the types and descriptions of the powers in the game.
/// Content comes from the catalog given by the caller.
/// </summary>
public static class PowerHelpPopup
{
    public static void Show(Node parent, IPowerCatalog catalog)
    {
        // With no parent or catalog nothing is built and no layer is added.
        if (parent == null || catalog == null) return;

        // Layer 100 draws the overlay above canvas layers with lower numbers. This layer is the
        // single node freed on close.
        var layer = new CanvasLayer { Name = "PowerHelpPopupLayer", Layer = 100 };
        parent.AddChild(layer);

        // The full-rect root with a Stop filter absorbs mouse input, so controls underneath do not
        // get clicks while the popup is open.
        var root = new Control { Name = "Root", MouseFilter = Control.MouseFilterEnum.Stop };
        root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        layer.AddChild(root);

        var bg = new ColorRect
        {
            Name = "Backdrop",
            Color = new Color(0f, 0f, 0f, 0.72f),
            MouseFilter = Control.MouseFilterEnum.Stop,
        };
        bg.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        // Closes on the left button press itself, not on its release. Clicks inside the panel
        // never reach here because the panel, added later and also stopping input, sits on top.
        // Only the inset margin around the panel reaches the backdrop.
        bg.GuiInput += ev =>
        {
            if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
                layer.QueueFree();
        };
        root.AddChild(bg);

        var panel = new PanelContainer { Name = "Panel", MouseFilter = Control.MouseFilterEnum.Stop };
        var panelStyle = new StyleBoxFlat
        {
            BgColor = new Color(0.12f, 0.15f, 0.20f, 0.98f),
            BorderColor = new Color(1.00f, 0.84f, 0.20f, 1f),
            BorderWidthLeft = 2,
            BorderWidthRight = 2,
            BorderWidthTop = 2,
            BorderWidthBottom = 2,
            CornerRadiusTopLeft = 16,
            CornerRadiusTopRight = 16,
            CornerRadiusBottomLeft = 16,
            CornerRadiusBottomRight = 16,
            ContentMarginLeft = 28,
            ContentMarginRight = 28,
            ContentMarginTop = 22,
            ContentMarginBottom = 22,
        };
        panel.AddThemeStyleboxOverride("panel", panelStyle);
        // Full-rect anchors with these offsets inset the panel 40 pixels top and bottom and 60
        // left and right. A 1280x720 viewport gives a 1160x640 panel, and the strip left around it
        // closes the popup when clicked.
        panel.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        panel.OffsetTop = 40;
        panel.OffsetBottom = -40;
        panel.OffsetLeft = 60;
        panel.OffsetRight = -60;
        root.AddChild(panel);

        var col = new VBoxContainer { Name = "Content" };
        col.AddThemeConstantOverride("separation", 18);
        panel.AddChild(col);

        var header = new HBoxContainer { Name = "Header" };
        header.AddThemeConstantOverride("separation", 10);
        col.AddChild(header);

        var title = new Label
        {
            Text = "راهنمای پاورها",
            TextDirection = Control.TextDirection.Rtl,
            HorizontalAlignment = HorizontalAlignment.Center,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The title expands to fill the header, so the close button keeps only its 46-pixel
        // minimum beside it.
        title.AddThemeFontSizeOverride("font_size", 32);
        title.AddThemeColorOverride("font_color", new Color(1, 0.93f, 0.60f, 1));
        header.AddChild(title);

        var close = new Button { Text = "✕" };
        close.CustomMinimumSize = new Vector2(46, 46);
        var closeStyle = new StyleBoxFlat
        {
            BgColor = new Color(0.75f, 0.14f, 0.14f, 0.95f),
            CornerRadiusTopLeft = 10,
            CornerRadiusTopRight = 10,
            CornerRadiusBottomLeft = 10,
            CornerRadiusBottomRight = 10,
        };
        var closeHover = new StyleBoxFlat
        {
            BgColor = new Color(0.95f, 0.25f, 0.25f, 1f),
            CornerRadiusTopLeft = 10,
            CornerRadiusTopRight = 10,
            CornerRadiusBottomLeft = 10,
            CornerRadiusBottomRight = 10,
        };
        close.AddThemeStyleboxOverride("normal", closeStyle);
        close.AddThemeStyleboxOverride("hover", closeHover);
        // Pressed reuses the normal style, so only hover changes the button's look.
        close.AddThemeStyleboxOverride("pressed", closeStyle);
        close.Pressed += () => layer.QueueFree();
        header.AddChild(close);

        var sep = new HSeparator();
        var sepStyle = new StyleBoxLine
        {
            Color = new Color(1.00f, 0.84f, 0.20f, 0.55f),
            Thickness = 1,
        };
        sep.AddThemeStyleboxOverride("separator", sepStyle);
        col.AddChild(sep);

        // Only vertical scrolling is allowed. A touch drag must pass the 10-pixel deadzone before
        // it scrolls.
        var scroll = new ScrollContainer
        {
            Name = "ScrollArea",
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            ScrollDeadzone = 10,
        };
        col.AddChild(scroll);

        // Cards fill the two columns row by row in catalog order, so five entries give three rows
        // with a single card in the last. An empty catalog leaves the grid empty.
        var grid = new GridContainer
        {
            Name = "Grid",
            Columns = 2,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        grid.AddThemeConstantOverride("h_separation", 14);
        grid.AddThemeConstantOverride("v_separation", 14);
        scroll.AddChild(grid);

        foreach (var entry in catalog.Entries)
        {
            var card = BuildCard(entry);
            grid.AddChild(card);
        }
    }

    /// <summary>
    /// Builds one card from an entry: a tint-bordered icon frame and, beside it, a column with the
    /// name and a wrapping description.
    /// </summary>
    private static Control BuildCard(PowerCatalogEntry entry)
    {
        var card = new PanelContainer
        {
            Name = "Card_" + entry.Name,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        var cardStyle = new StyleBoxFlat
        {
            BgColor = new Color(0.18f, 0.21f, 0.27f, 1f),
            BorderColor = new Color(1.00f, 0.84f, 0.20f, 0.35f),
            BorderWidthLeft = 1,
            BorderWidthRight = 1,
            BorderWidthTop = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = 10,
            CornerRadiusTopRight = 10,
            CornerRadiusBottomLeft = 10,
            CornerRadiusBottomRight = 10,
            ContentMarginLeft = 24,
            ContentMarginRight = 24,
            ContentMarginTop = 22,
            ContentMarginBottom = 22,
        };
        card.AddThemeStyleboxOverride("panel", cardStyle);

        var row = new HBoxContainer { Name = "Row" };
        row.AddThemeConstantOverride("separation", 20);
        card.AddChild(row);

        var tint = entry.Tint;
        var iconWrapper = new PanelContainer
        {
            CustomMinimumSize = new Vector2(110, 110),
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        // The border takes the tint's RGB with a fixed 0.8 alpha, so the tint's own alpha does not
        // change the frame.
        var iconBorder = new StyleBoxFlat
        {
            BgColor = new Color(0.10f, 0.12f, 0.18f, 1f),
            BorderColor = new Color(tint.R, tint.G, tint.B, 0.8f),
            BorderWidthLeft = 2,
            BorderWidthRight = 2,
            BorderWidthTop = 2,
            BorderWidthBottom = 2,
            CornerRadiusTopLeft = 8,
            CornerRadiusTopRight = 8,
            CornerRadiusBottomLeft = 8,
            CornerRadiusBottomRight = 8,
            ContentMarginLeft = 8,
            ContentMarginRight = 8,
            ContentMarginTop = 8,
            ContentMarginBottom = 8,
        };
        iconWrapper.AddThemeStyleboxOverride("panel", iconBorder);

        // With no icon the empty 110-pixel frame is still added, so cards with and without icons
        // keep the same shape.
        if (entry.Icon != null)
        {
            // IgnoreSize lets the 90-pixel minimum set the rect's size instead of the texture's
            // pixel size. KeepAspectCentered then scales the image into that square without
            // distorting it.
            var tex = new TextureRect
            {
                Texture = entry.Icon,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                // Icons are tinted with the power's color.
                Modulate = tint,
                CustomMinimumSize = new Vector2(90, 90),
            };
            iconWrapper.AddChild(tex);
        }
        row.AddChild(iconWrapper);

        // ExpandFill gives the text column the row's remaining width, which the description needs
        // in order to wrap. ShrinkCenter centers the column vertically against the icon.
        var textCol = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        textCol.AddThemeConstantOverride("separation", 10);

        var name = new Label
        {
            Text = entry.Name,
            TextDirection = Control.TextDirection.Rtl,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        name.AddThemeFontSizeOverride("font_size", 36);
        name.AddThemeColorOverride("font_color", new Color(1.00f, 0.95f, 0.75f, 1));
        textCol.AddChild(name);

        var desc = new Label
        {
            Text = entry.Description,
            TextDirection = Control.TextDirection.Rtl,
            HorizontalAlignment = HorizontalAlignment.Right,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        desc.AddThemeFontSizeOverride("font_size", 22);
        desc.AddThemeColorOverride("font_color", new Color(0.80f, 0.82f, 0.88f, 1));
        textCol.AddChild(desc);

        row.AddChild(textCol);

        return card;
    }
}
