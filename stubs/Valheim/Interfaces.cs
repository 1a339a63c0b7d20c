// Stand-in for Valheim's small interfaces and enums of hittable and hoverable things (the game can't be had here).
public interface IDestructible
{
    DestructibleType GetDestructibleType();
    void Damage(HitData hit);
}

public enum DestructibleType
{
    None = 0,
    Default = 1,
    Tree = 2,
    Character = 4,
    Everything = 7
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}
