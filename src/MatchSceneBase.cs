using Godot;

namespace Calbemex;

/// <summary>
/// Adds gameplay plumbing on top of MatchControllerBase — attaches the
/// per-mode IGameView to MatchSession at boot and detaches at exit.
/// </summary>
public abstract partial class MatchSceneBase : MatchControllerBase
{
    protected MatchSession Session { get; private set; }
    protected IGameView    View    { get; private set; }

    protected abstract IGameView ResolveGameView();

    protected override void OnMatchReady()
    {
        base.OnMatchReady();

        // Session is null when there is no GameManager instance or no match. In that case nothing
        // is attached.
        Session = GameManager.Instance?.Match;
        View    = ResolveGameView();

        if (Session != null && View != null)
            Session.Attach(View);
    }

    protected override void OnMatchExit()
    {
        // Detaches before base exit, reversing the boot order where base readiness comes before
        // attach.
        Session?.Detach();
        base.OnMatchExit();
    }
}
