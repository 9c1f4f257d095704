// Stand-in for the game's building pieces and what players use on them: Piece, WearNTear, PrivateArea
// (the ward), the interactable pieces, ObjectDB, ItemDrop and PieceTable. Each patched method is
// declared once, on its own class, with the parameter names that the patches bind.
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public bool m_canBeRemoved = true;

    /// <summary>
    /// The creator is kept on the object's ZDO; 0 means not placed by a player.
    /// </summary>
    public long GetCreator() => GetComponent<ZNetView>()?.GetZDO()?.GetLong(ZDOVars.s_creator, 0L) ?? 0L;

    public bool IsPlacedByPlayer() => GetCreator() != 0L;
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    private float damage;

    public float GetHealthPercentage() => 1f - damage / m_health;

    public bool ApplyDamage(float damage)
    {
        this.damage += damage;
        return true;
    }

    public void Damage(HitData hit)
    {
        damage += hit.m_damage;
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        ApplyDamage(hit.m_damage);
    }

    /// <summary>
    /// Weather wears a piece down a little at each update.
    /// </summary>
    public void UpdateWear()
    {
        damage += 1f;
    }

    public bool Repair()
    {
        bool damaged = damage > 0f;
        damage = 0f;
        return damaged;
    }
}

public class CircleProjector : MonoBehaviour
{
}

public class PrivateArea : MonoBehaviour
{
    public GameObject m_enabledEffect;
    public GameObject m_inRangeEffect;
    public CircleProjector m_areaMarker;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public bool IsEnabled() => m_nview.GetZDO().GetBool(ZDOVars.s_enabled, false);

    /// <summary>
    /// Switches the ward on or off.
    /// </summary>
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        // Any caller flips the flag and hold is ignored. The game's ward lets only its creator
        // switch it, and lets others add or remove themselves from its permitted list.
        m_nview.GetZDO().Set(ZDOVars.s_enabled, !IsEnabled());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() => "Ward\n[<color=yellow><b>$KEY_Use</b></color>] Activate";
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";

    /// <summary>
    /// Interact always returns true and UseItem false without doing anything, as in every
    /// interactable here; the game's chest opens its inventory on use.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt) => true;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() => "Chest (empty)\n[<color=yellow><b>$KEY_Use</b></color>] Open";

    public string GetHoverName() => m_name;
}

public class Door : MonoBehaviour
{
    public bool Interact(Humanoid character, bool hold, bool alt) => true;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() => "Door\n[<color=yellow><b>$KEY_Use</b></color>] Open";
}

public class CraftingStation : MonoBehaviour
{
    public bool Interact(Humanoid user, bool repeat, bool alt) => true;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() => "Workbench\n[<color=yellow><b>$KEY_Use</b></color>] Use";
}

public class Fermenter : MonoBehaviour
{
    public bool Interact(Humanoid user, bool hold, bool alt) => true;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() => "Fermenter\n[<color=yellow><b>$KEY_Use</b></color>] Tap";
}

public class ItemStand : MonoBehaviour
{
    public bool Interact(Humanoid user, bool hold, bool alt) => true;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() => "Item stand\n[<color=yellow><b>$KEY_Use</b></color>] Take";
}

public class Bed : MonoBehaviour
{
    public bool Interact(Humanoid human, bool repeat, bool alt) => true;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() => "Bed\n[<color=yellow><b>$KEY_Use</b></color>] Sleep";
}

public class Sign : MonoBehaviour
{
    public bool Interact(Humanoid character, bool hold, bool alt) => true;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() => "Sign\n[<color=yellow><b>$KEY_Use</b></color>] Write";
}

public class TeleportWorld : MonoBehaviour
{
    public bool Interact(Humanoid human, bool hold, bool alt) => true;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() => "Portal\n[<color=yellow><b>$KEY_Use</b></color>] Set tag";
}

public sealed class PieceTable
{
    public List<GameObject> m_pieces = new();
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public sealed class ItemData
    {
        public SharedData m_shared = new();

        public sealed class SharedData
        {
            public PieceTable m_buildPieces;
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();

    private void Awake()
    {
        instance = this;
    }

    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
    }
}
