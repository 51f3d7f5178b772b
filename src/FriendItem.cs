/*
 * Shows one friend as a pressable Godot button with username, display name and avatar. When
 * pressed, it emits Selected carrying itself, and the listener can call SetSelected to show or
 * hide the focus panel. Configure may run before or after _Ready.
 */
using Godot;

namespace Calbemex {
    public partial class FriendItem : Button {

        [Signal] public delegate void SelectedEventHandler(FriendItem item);

        Panel _focus;

        Label _usernameLabel;

        Label _fullNameLabel;

        AvatarDisplay _avatarDisplay;

        public FriendModels.FriendData Data { get; private set; }

        public override void _Ready() {
            _focus = GetNode<Panel>("%Focus");
            _usernameLabel = GetNode<Label>("%UsernameLabel");
            _fullNameLabel = GetNode<Label>("%FullNameLabel");
            _avatarDisplay = GetNode<AvatarDisplay>("%AvatarDisplay");

            _focus.Visible = false;
            Pressed += OnPressed;

            // Configure can run before _Ready, when the nodes are not yet fetched; the labels and
            // avatar are then applied here once the nodes exist.
            if (Data != null) {
                Configure(Data);
            }
        }

        public void Configure(FriendModels.FriendData data) {
            Data = data;
            if (_usernameLabel != null) {
                // An empty or null Username falls back to DisplayName, so both labels then show
                // the same text.
                _usernameLabel.Text = string.IsNullOrEmpty(data.Username) ? data.DisplayName : data.Username;
                _fullNameLabel.Text = data.DisplayName;
            }
            if (_avatarDisplay != null) {
                _avatarDisplay.SetAvatar(data.AvatarUrl, false);
            }
        }

        /// <summary>
        /// Needs _Ready to have run first, because _focus stays null until then.
        /// </summary>
        public void SetSelected(bool selected) {
            _focus.Visible = selected;
        }

        private void OnPressed() {
            EmitSignal(SignalName.Selected, this);
        }
    }
}
