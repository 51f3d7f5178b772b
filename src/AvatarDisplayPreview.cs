using Godot;

namespace Calbemex;

/// <summary>
/// On-device AvatarDisplay tuner. Pick a preset (each one mirrors a real
/// in-game avatar frame), drag sliders, watch the avatar move; numbers shown
/// on screen are the final values to bake into the call site.
///
/// Switching presets (or pressing reset) puts the sliders back to that
/// preset's defaults.
///
/// ADDING A NEW PRESET
///   Add an entry to <see cref="Presets"/>, a member to <see cref="Preset"/>
///   AND a case to <see cref="RebuildFrame"/>.
/// </summary>
public partial class AvatarDisplayPreview : Control
{
    /// <summary>
    /// Loaded once when the type is first used, then shared by every rebuild.
    /// </summary>
    static readonly PackedScene AvatarDisplayScene = GD.Load<PackedScene>("res://scenes/shared/avatar_display.tscn");

    // Avatar config string: <gender>|<expression>|<clothes...>
    // Centralized so the same avatar appears in every preset.
    const string TestConfig = "male|happy_smile|hoodie_white";

    // Profile-Frame preset: inner bubble texture and the border drawn on top.
    static readonly Texture2D ProfileInnerTex =
        GD.Load<Texture2D>("res://assets/ui/frames/ProfileFrame01_Inner_Blue.png");
    static readonly Texture2D ProfileBorderTex =
        GD.Load<Texture2D>("res://assets/ui/frames/ProfileFrame01_Border.png");

    /// <summary>
    /// Values must stay 0..n-1 and follow the Presets order, because RebuildFrame turns the
    /// selected index into a Preset with a plain cast.
    /// </summary>
    enum Preset
    {
        PlainCircle  = 0,
        ProfileFrame = 1,
        RoundedRect  = 2,
        FullBody     = 3,
    }

    readonly record struct PresetDefaults(
        string Name, AvatarRegion Region, AvatarShape Shape,
        float Zoom, float OffsetX, float OffsetY);

    /// <summary>
    /// Order matters here. The index into this array is also the OptionButton item id, and
    /// RebuildFrame casts it straight to Preset, so entry i must describe enum member i.
    /// </summary>
    static readonly PresetDefaults[] Presets =
    {
        new("Plain Circle  (friends detail)",  AvatarRegion.Head,     AvatarShape.Circle,    1f, 0f, 0f),
        new("Profile PNG Frame  (profile)",    AvatarRegion.Head,     AvatarShape.Circle,    1f, 0f, 0f),
        new("Rounded Rectangle  (home card)",  AvatarRegion.Head,     AvatarShape.Rectangle, 1f, 0f, 0f),
        new("Full Body  (avatar build)",       AvatarRegion.FullBody, AvatarShape.Rectangle, 1f, 0f, 0f),
    };

    int _presetIndex;
    bool _showRedBackdrop;
    bool _disableMask;
    Control _frameHost;
    AvatarDisplay _avatar;
    AvatarShape _currentPresetShape = AvatarShape.Circle;

    OptionButton _presetSelect;
    CheckBox _redBackdropCheck;
    CheckBox _disableMaskCheck;
    HSlider _zoomSlider;
    HSlider _offsetXSlider;
    HSlider _offsetYSlider;
    Label _zoomValue;
    Label _offsetXValue;
    Label _offsetYValue;
    Label _summaryLabel;

    public override void _Ready()
    {
        // Default: red backdrop ON (the diagnostic most useful when starting
        // a fresh preset — lets the developer SEE the mask boundary).
        _showRedBackdrop = true;
        BuildUI();
        // NoSignal keeps the Toggled handler from rebuilding the frame here, since RebuildFrame on
        // the next line does that once.
        _redBackdropCheck.SetPressedNoSignal(true);
        RebuildFrame();
    }

    // ─── UI construction ─────────────────────────────────────────────

    void BuildUI()
    {
        // Background panel covering most of the screen — sits behind the
        // frame host so the actual frame being tested has visible margins.
        var bg = new Panel
        {
            Position     = new Vector2(60, 80),
            Size         = new Vector2(1000, 920),
            MouseFilter  = MouseFilterEnum.Ignore,
        };
        bg.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor      = new Color(0.06f, 0.08f, 0.14f, 1.0f),
            BorderWidthLeft = 2, BorderWidthTop = 2, BorderWidthRight = 2, BorderWidthBottom = 2,
            BorderColor  = new Color(0.20f, 0.25f, 0.40f, 1.0f),
            CornerRadiusTopLeft = 12, CornerRadiusTopRight = 12,
            CornerRadiusBottomRight = 12, CornerRadiusBottomLeft = 12,
        });
        AddChild(bg);

        _frameHost = new Control
        {
            Position    = new Vector2(0, 0),
            Size        = new Vector2(1000, 920),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        // As a child of the background panel, every builder's coordinates are relative to that
        // panel's top-left at (60, 80). The centre of this 1000×920 host is (500, 460).
        bg.AddChild(_frameHost);

        // Right column: picker + checkboxes + sliders + read-out + reset.
        var col = new VBoxContainer
        {
            Position = new Vector2(1100, 80),
            Size     = new Vector2(760, 920),
        };
        col.AddThemeConstantOverride("separation", 18);
        AddChild(col);

        var title = new Label
        {
            Text = "AvatarDisplay Tuner",
        };
        title.AddThemeColorOverride("font_color", new Color(0.95f, 0.97f, 1.0f, 1f));
        title.AddThemeFontSizeOverride("font_size", 36);
        col.AddChild(title);

        col.AddChild(MakeLabel("Frame preset:"));
        _presetSelect = new OptionButton { CustomMinimumSize = new Vector2(0, 48) };
        _presetSelect.AddThemeFontSizeOverride("font_size", 22);
        for (int i = 0; i < Presets.Length; i++)
        {
            _presetSelect.AddItem(Presets[i].Name, i);
        }
        // Item ids equal array indices, and ItemSelected passes the index, which OnPresetSelected
        // uses directly.
        _presetSelect.ItemSelected += OnPresetSelected;
        col.AddChild(_presetSelect);

        col.AddChild(MakeSeparator());

        _redBackdropCheck = new CheckBox
        {
            Text = "Show RED debug backdrop (mask visibility test)",
        };
        _redBackdropCheck.AddThemeFontSizeOverride("font_size", 20);
        _redBackdropCheck.Toggled += OnRedBackdropToggled;
        col.AddChild(_redBackdropCheck);

        _disableMaskCheck = new CheckBox
        {
            Text = "Disable circle mask (show raw atlas)",
        };
        _disableMaskCheck.AddThemeFontSizeOverride("font_size", 20);
        _disableMaskCheck.Toggled += OnDisableMaskToggled;
        col.AddChild(_disableMaskCheck);

        col.AddChild(MakeSeparator());

        (_zoomSlider, _zoomValue) = MakeSliderRow(col, "Zoom", 0.3f, 3.0f, 0.01f, 1.0f);
        (_offsetXSlider, _offsetXValue) = MakeSliderRow(col, "Offset X", -200f, 200f, 1f, 0f);
        (_offsetYSlider, _offsetYValue) = MakeSliderRow(col, "Offset Y", -200f, 200f, 1f, 0f);
        // Any single change re-applies all three values, not only the one that moved.
        _zoomSlider.ValueChanged  += (_) => ApplySliderValues();
        _offsetXSlider.ValueChanged += (_) => ApplySliderValues();
        _offsetYSlider.ValueChanged += (_) => ApplySliderValues();

        col.AddChild(MakeSeparator());

        _summaryLabel = new Label
        {
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(0, 140),
        };
        _summaryLabel.AddThemeColorOverride("font_color", new Color(0.75f, 0.92f, 1.0f, 1f));
        _summaryLabel.AddThemeFontSizeOverride("font_size", 22);
        col.AddChild(_summaryLabel);

        var reset = new Button
        {
            Text = "Reset to preset defaults",
            CustomMinimumSize = new Vector2(0, 56),
        };
        reset.AddThemeFontSizeOverride("font_size", 22);
        reset.Pressed += OnResetPressed;
        col.AddChild(reset);
    }

    static Label MakeLabel(string text)
    {
        var lbl = new Label { Text = text };
        lbl.AddThemeColorOverride("font_color", new Color(0.85f, 0.9f, 1f, 1f));
        lbl.AddThemeFontSizeOverride("font_size", 22);
        return lbl;
    }

    static HSeparator MakeSeparator()
    {
        return new HSeparator { CustomMinimumSize = new Vector2(0, 4) };
    }

    (HSlider, Label) MakeSliderRow(VBoxContainer parent, string name,
                                    float min, float max, float step, float initial)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 12);
        parent.AddChild(row);

        var lbl = new Label
        {
            Text = name,
            CustomMinimumSize = new Vector2(160, 40),
        };
        lbl.AddThemeColorOverride("font_color", new Color(0.85f, 0.9f, 1f, 1f));
        lbl.AddThemeFontSizeOverride("font_size", 22);
        row.AddChild(lbl);

        var slider = new HSlider
        {
            MinValue = min,
            MaxValue = max,
            Step = step,
            Value = initial,
            CustomMinimumSize = new Vector2(420, 40),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        row.AddChild(slider);

        var readout = new Label
        {
            Text = initial.ToString("F3"),
            CustomMinimumSize = new Vector2(100, 40),
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        readout.AddThemeColorOverride("font_color", new Color(1.0f, 0.95f, 0.8f, 1f));
        readout.AddThemeFontSizeOverride("font_size", 22);
        row.AddChild(readout);

        return (slider, readout);
    }

    // ─── State handlers ──────────────────────────────────────────────

    void OnPresetSelected(long index)
    {
        _presetIndex = (int)index;
        // Reset sliders to the new preset's defaults.
        var p = Presets[_presetIndex];
        // NoSignal stops each slider from firing ApplySliderValues against the old avatar.
        // RebuildFrame below applies all three values to the new one.
        _zoomSlider.SetValueNoSignal(p.Zoom);
        _offsetXSlider.SetValueNoSignal(p.OffsetX);
        _offsetYSlider.SetValueNoSignal(p.OffsetY);
        RebuildFrame();
    }

    void OnRedBackdropToggled(bool pressed)
    {
        _showRedBackdrop = pressed;
        // The backdrop is a node created by the builders, so toggling it needs a full rebuild.
        RebuildFrame();
    }

    void OnDisableMaskToggled(bool pressed)
    {
        _disableMask = pressed;
        // The mask only changes AvatarDisplay.Shape, so no rebuild is needed. The Rounded
        // Rectangle and Full Body presets already use Rectangle, so the toggle has no visible
        // effect on them.
        ApplySliderValues();
    }

    void OnResetPressed()
    {
        var p = Presets[_presetIndex];
        // This is the same silent reset as a preset switch, but the frame is kept, so the values
        // are pushed once by hand.
        _zoomSlider.SetValueNoSignal(p.Zoom);
        _offsetXSlider.SetValueNoSignal(p.OffsetX);
        _offsetYSlider.SetValueNoSignal(p.OffsetY);
        ApplySliderValues();
    }

    // ─── Frame building ──────────────────────────────────────────────

    void RebuildFrame()
    {
        // Drop the previous preset's frame and avatar.
        foreach (Node child in _frameHost.GetChildren())
        {
            // QueueFree only deletes at the end of the frame, so the old nodes still exist while
            // the new ones are added. Clearing _avatar below keeps ApplySliderValues from writing
            // to a node that is about to be freed.
            child.QueueFree();
        }
        // If the switch below matches no case, _avatar stays null. ApplySliderValues then returns
        // before updating the readout, so the summary keeps the previous preset's numbers.
        _avatar = null;

        // Stash the active preset's shape so the toggle can restore it.
        var preset = (Preset)_presetIndex;
        var presetDefaults = Presets[_presetIndex];
        // This is set before the builders and ApplySliderValues run, because ApplySliderValues
        // reads it to pick the shape whenever the mask is not disabled.
        _currentPresetShape = presetDefaults.Shape;

        switch (preset)
        {
            case Preset.PlainCircle:    BuildPlainCircle();    break;
            case Preset.ProfileFrame:   BuildProfileFrame();   break;
            case Preset.RoundedRect:    BuildRoundedRect();    break;
            case Preset.FullBody:       BuildFullBody();       break;
        }

        ApplySliderValues();
    }

    void ApplySliderValues()
    {
        if (_avatar == null) return;
        // Values are pushed on every change. Shape is also reassigned below, because the builders
        // set a fixed shape that may not match the current mask toggle.
        _avatar.Zoom    = (float)_zoomSlider.Value;
        _avatar.OffsetX = (float)_offsetXSlider.Value;
        _avatar.OffsetY = (float)_offsetYSlider.Value;

        // With the mask disabled the avatar is drawn as a plain rectangle;
        // otherwise it uses the active preset's shape.
        AvatarShape shapeForMask = _disableMask
            ? AvatarShape.Rectangle
            : _currentPresetShape;
        _avatar.Shape = shapeForMask;

        _zoomValue.Text    = _zoomSlider.Value.ToString("F2");
        // The offset sliders step by 1, so the int cast only drops a float fraction; for example,
        // 12.0 shows as 12.
        _offsetXValue.Text = ((int)_offsetXSlider.Value).ToString();
        _offsetYValue.Text = ((int)_offsetYSlider.Value).ToString();

        // The values to copy into the AvatarDisplay at the call site.
        var p = Presets[_presetIndex];
        // The readout maps the enums to ints itself rather than using their underlying values:
        // Head prints 1 and any other region 0, Circle prints 1 and any other shape 0. At its
        // defaults, Plain Circle prints Region = 1, Shape = 1, Zoom = 1.00, OffsetX = 0, OffsetY =
        // 0.
        int regionInt = p.Region == AvatarRegion.Head ? 1 : 0;
        // This is built from shapeForMask, not from the preset, so with the mask disabled even a
        // circle preset reports Shape = 0.
        int shapeInt  = (shapeForMask == AvatarShape.Circle) ? 1 : 0;
        _summaryLabel.Text =
            $"Region = {regionInt}    (0 = FullBody, 1 = Head)\n" +
            $"Shape  = {shapeInt}    (0 = Rectangle, 1 = Circle)\n" +
            $"Zoom    = {_zoomSlider.Value:F2}\n" +
            $"OffsetX = {(int)_offsetXSlider.Value}\n" +
            $"OffsetY = {(int)_offsetYSlider.Value}";
    }

    // ------------------------------------------------------------------
    //  Per-preset frame builders. Each one mirrors a real in-game avatar
    //  frame so the tuned values can be dropped back into the scene.
    // ------------------------------------------------------------------

    /// Plain circle mirroring the friends-detail avatar ring:
    ///   - 360×360 Panel centred on the host
    ///   - StyleBoxFlat with a 6px border
    ///   - corner_radius 180 (i.e. fully round)
    void BuildPlainCircle()
    {
        // On the 1000×920 host this gives centre (500, 460) and frame top-left (320, 280).
        int hostCenterX = (int)(_frameHost.Size.X / 2f);
        int hostCenterY = (int)(_frameHost.Size.Y / 2f);
        int frameX = hostCenterX - 180;
        int frameY = hostCenterY - 180;

        // The backdrop is added first so the ring and avatar draw on top of it, leaving only the
        // area outside the avatar's mask red.
        if (_showRedBackdrop) AddRedBackdrop(frameX, frameY, 360, 360);

        var ring = new Panel
        {
            Position    = new Vector2(frameX, frameY),
            Size        = new Vector2(360, 360),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        // Radius 180 is half of the 360 side, so the panel renders as a full circle.
        ring.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor     = new Color(0.0353f, 0.3686f, 0.6157f, 1f),
            BorderWidthLeft = 6, BorderWidthTop = 6, BorderWidthRight = 6, BorderWidthBottom = 6,
            BorderColor = new Color(0.11f, 0.51f, 0.94f, 1f),
            CornerRadiusTopLeft = 180, CornerRadiusTopRight = 180,
            CornerRadiusBottomRight = 180, CornerRadiusBottomLeft = 180,
        });
        _frameHost.AddChild(ring);

        // The avatar uses the same square and origin as the ring, so the circle mask lines up with
        // it.
        _avatar = AvatarDisplayScene.Instantiate<AvatarDisplay>();
        _avatar.CustomMinimumSize = new Vector2(360, 360);
        _avatar.Size     = new Vector2(360, 360);
        _avatar.Position = new Vector2(frameX, frameY);
        _avatar.Region   = AvatarRegion.Head;
        _avatar.Shape    = AvatarShape.Circle;
        _avatar.Config   = TestConfig;
        _frameHost.AddChild(_avatar);
    }

    /// Profile-frame speech bubble, built in three layers:
    ///   1. Bottom: the inner bubble texture, 300×300 centred on the host.
    ///   2. Middle: AvatarDisplay set to Circle over the same 300×300 square.
    ///   3. Top: the border texture, 338×352, overlaying without a clip.
    void BuildProfileFrame()
    {
        int hostCenterX = (int)(_frameHost.Size.X / 2f);
        int hostCenterY = (int)(_frameHost.Size.Y / 2f);
        // 150 is half of the 300 square, which on this host puts the origin at (350, 310).
        int avatarOriginX = hostCenterX - 150;
        int avatarOriginY = hostCenterY - 150;

        if (_showRedBackdrop)
            AddRedBackdrop(avatarOriginX, avatarOriginY, 300, 300);

        // ─── 1. Inner bubble image ───────────────────────────────────
        var inner = new TextureRect
        {
            Texture      = ProfileInnerTex,
            Position     = new Vector2(avatarOriginX, avatarOriginY),
            Size         = new Vector2(300, 300),
            StretchMode  = TextureRect.StretchModeEnum.KeepAspectCentered,
            ExpandMode   = TextureRect.ExpandModeEnum.IgnoreSize,
            MouseFilter  = MouseFilterEnum.Ignore,
        };
        _frameHost.AddChild(inner);

        // ─── 2. Avatar ───────────────────────────────────────────────
        _avatar = AvatarDisplayScene.Instantiate<AvatarDisplay>();
        _avatar.CustomMinimumSize = new Vector2(300, 300);
        _avatar.Size     = new Vector2(300, 300);
        _avatar.Position = new Vector2(avatarOriginX, avatarOriginY);
        _avatar.Region   = AvatarRegion.Head;
        _avatar.Shape    = AvatarShape.Circle;
        _avatar.Config   = TestConfig;
        _frameHost.AddChild(_avatar);

        // ─── 3. Decorative border overlay (PNG) ──────────────────────
        //  Centred on the host, raised by 6px.
        var border = new TextureRect
        {
            Texture      = ProfileBorderTex,
            Position     = new Vector2(hostCenterX - 169, hostCenterY - 176 - 6),
            Size         = new Vector2(338, 352),
            StretchMode  = TextureRect.StretchModeEnum.Scale,
            ExpandMode   = TextureRect.ExpandModeEnum.IgnoreSize,
            MouseFilter  = MouseFilterEnum.Ignore,
        };
        // The border is added last so it draws over the avatar. At 338×352 it extends past the 300
        // square on every side.
        _frameHost.AddChild(border);
    }

    /// Rounded rectangle mirroring the home card's portrait bay.
    /// The stylebox uses corner radius 10 (NOT a full circle), so this
    /// preset sets the AvatarDisplay's Shape to Rectangle and places it
    /// inside a 340 × 344 Panel chrome.
    void BuildRoundedRect()
    {
        int hostCenterX = (int)(_frameHost.Size.X / 2f);
        int hostCenterY = (int)(_frameHost.Size.Y / 2f);
        int roundedFrameSize = 340;
        int roundedFrameX = hostCenterX - roundedFrameSize / 2;
        // The extra 2 makes the offset 172, half of the 344 chrome height, so the chrome is
        // centred vertically at y = 460 - 172 = 288.
        int roundedFrameY = hostCenterY - roundedFrameSize / 2 - 2; // 344/2 → 172

        if (_showRedBackdrop)
            AddRedBackdrop(roundedFrameX, roundedFrameY, roundedFrameSize, 344);

        var chrome = new Panel
        {
            Position    = new Vector2(roundedFrameX, roundedFrameY),
            Size        = new Vector2(340, 344),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        chrome.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor     = new Color(0.2157f, 0.2745f, 0.3490f, 1f),  // #37465B
            BorderWidthLeft = 6, BorderWidthTop = 6, BorderWidthRight = 6, BorderWidthBottom = 6,
            BorderColor = new Color(0f, 0f, 0f, 0.5f),
            CornerRadiusTopLeft = 10, CornerRadiusTopRight = 10,
            CornerRadiusBottomRight = 10, CornerRadiusBottomLeft = 10,
        });
        _frameHost.AddChild(chrome);

        // 304 × 308 portrait, centred in the chrome.
        int portraitX = roundedFrameX + 18;
        // Horizontally the inset is the same: (340 - 304) / 2 = 18.
        int portraitY = roundedFrameY + 18;     // (344 - 308) / 2 = 18
        int portraitW = 304;
        int portraitH = 308;

        var bg = new Panel
        {
            Position    = new Vector2(portraitX, portraitY),
            Size        = new Vector2(portraitW, portraitH),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        bg.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor     = new Color(0.4235f, 0.4784f, 0.5412f, 1f), // #6C7A8A
            CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4,
            CornerRadiusBottomRight = 4, CornerRadiusBottomLeft = 4,
        });
        _frameHost.AddChild(bg);

        _avatar = AvatarDisplayScene.Instantiate<AvatarDisplay>();
        _avatar.CustomMinimumSize = new Vector2(portraitW, portraitH);
        _avatar.Size     = new Vector2(portraitW, portraitH);
        _avatar.Position = new Vector2(portraitX, portraitY);
        _avatar.Region   = AvatarRegion.Head;
        _avatar.Shape    = AvatarShape.Rectangle;
        _avatar.Config   = TestConfig;
        _frameHost.AddChild(_avatar);
    }

    /// Full-body avatar build panel — translucent panel with a 32px corner
    /// radius and a soft glow.
    void BuildFullBody()
    {
        int hostCenterX = (int)(_frameHost.Size.X / 2f);
        int hostCenterY = (int)(_frameHost.Size.Y / 2f);
        int panelW = 400;
        int panelH = 520;
        int panelX = hostCenterX - panelW / 2;
        int panelY = hostCenterY - panelH / 2;

        if (_showRedBackdrop) AddRedBackdrop(panelX, panelY, panelW, panelH);

        var bg = new Panel
        {
            Position    = new Vector2(panelX, panelY),
            Size        = new Vector2(panelW, panelH),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        bg.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor     = new Color(0.0471f, 0.2784f, 0.5098f, 0.5f), // alpha 0.5
            BorderWidthLeft = 3, BorderWidthTop = 3, BorderWidthRight = 3, BorderWidthBottom = 3,
            BorderColor = new Color(0.2196f, 0.5490f, 0.8863f, 0.6f),
            CornerRadiusTopLeft = 32, CornerRadiusTopRight = 32,
            CornerRadiusBottomRight = 32, CornerRadiusBottomLeft = 32,
            ShadowColor = new Color(0.1373f, 0.6078f, 1.0f, 0.3f),
            ShadowSize  = 16,
        });
        _frameHost.AddChild(bg);

        // 356 × 476 avatar inset 22px from the panel's top-left corner.
        int avW = 356;
        int avH = 476;

        _avatar = AvatarDisplayScene.Instantiate<AvatarDisplay>();
        _avatar.CustomMinimumSize = new Vector2(avW, avH);
        _avatar.Size     = new Vector2(avW, avH);
        // Because (400 - 356) / 2 and (520 - 476) / 2 are both 22, this centres the avatar in the
        // panel, at (322, 222) on this host.
        _avatar.Position = new Vector2(panelX + 22, panelY + 22);
        _avatar.Region   = AvatarRegion.FullBody;
        _avatar.Shape    = AvatarShape.Rectangle;
        _avatar.Config   = TestConfig;
        _frameHost.AddChild(_avatar);
    }

    /// Bright red backdrop the same size as the frame — proves the mask
    /// actually clips the avatar to the frame instead of bleeding outside it.
    void AddRedBackdrop(int x, int y, int w, int h)
    {
        var rect = new ColorRect
        {
            Position    = new Vector2(x, y),
            Size        = new Vector2(w, h),
            Color       = new Color(1f, 0f, 0f, 1f),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _frameHost.AddChild(rect);
    }
}
