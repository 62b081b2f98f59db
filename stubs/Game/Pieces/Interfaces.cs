// Stand-in for the game (not the real game): the small interfaces world objects carry: something the player can
// use (Interactable), something that shows a hover text (Hoverable) and something told when it is removed (IRemoved).

public interface Interactable
{
    // hold: the use key is held down (a repeat); alt: the alternative use.
    bool Interact(Humanoid user, bool hold, bool alt);

    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();

    // Extra reach on top of the player's interact distance; most things add none.
    float GetHoverOffset() => 0f;
}

public interface IRemoved
{
    void OnRemoved();
}
