using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The player's quick slots on its own client: eight cast slots (0 to 7) and the three weapon
/// slots fire, sub fire and reload (100, 101, 102). A slot holds a magic charm, an active ability
/// or a weapon button, and Cast/CastStop press and release what it holds. New magic and actives
/// the player gets are put into free cast slots on their own.
/// </summary>
public class IntegratedActionController : MonoBehaviour
{
    public const int WeaponSlotOffset = 100;
    public const int WeaponButtonBasic = 0;
    public const int WeaponButtonSpecial = 1;
    public const int WeaponButtonReload = 2;

    public class QuickSlot
    {
        public Charm_Magic magic;
        public IActiveCasting active;
        // 0 basic attack, 1 special attack, 2 reload; -1 when the slot holds no weapon button.
        public int weaponButton = -1;

        public QuickSlotType Type
        {
            get
            {
                if (magic != null)
                    return QuickSlotType.Magic;
                if (active != null)
                    return QuickSlotType.Active;
                switch (weaponButton)
                {
                    case WeaponButtonBasic:
                        return QuickSlotType.Weapon_Basic;
                    case WeaponButtonSpecial:
                        return QuickSlotType.Weapon_Special;
                    case WeaponButtonReload:
                        return QuickSlotType.Weapon_Reload;
                }
                return QuickSlotType.Empty;
            }
        }

        public bool IsEmpty => Type == QuickSlotType.Empty;

        public void Clear()
        {
            magic = null;
            active = null;
            weaponButton = -1;
        }
    }

    [Header("Quick Slots")]
    public int quickSlotCount = 8;

    public QuickSlot[] quickSlots;
    public QuickSlot[] quickSlotsWeapon;

    // Every magic charm and active ability the player can cast now.
    public readonly List<Charm_Magic> totalMagics = new List<Charm_Magic>();
    public readonly List<IActiveCasting> totalActives = new List<IActiveCasting>();

    // The argument is true when every cast slot is empty.
    public event Action<bool> OnUpdatedQuickSlot;
    public event Action OnUpdatedTotalAction;

    private UnitAvatar avatar;
    private GridInventory inventory;
    private SkillController skillController;
    private WeaponControllerSimple weaponController;

    private bool totalActionUpdateRequest = true;
    // Slots whose press is still held, with what the press started.
    private readonly Dictionary<int, QuickSlotType> pressedSlots = new Dictionary<int, QuickSlotType>();

    private void Awake()
    {
        quickSlots = new QuickSlot[quickSlotCount];
        for (int i = 0; i < quickSlots.Length; i++)
        {
            quickSlots[i] = new QuickSlot();
        }

        quickSlotsWeapon = new QuickSlot[3];
        for (int i = 0; i < quickSlotsWeapon.Length; i++)
        {
            quickSlotsWeapon[i] = new QuickSlot { weaponButton = i };
        }

        avatar = GetComponent<UnitAvatar>();
        inventory = GetComponent<GridInventory>();
        skillController = GetComponent<SkillController>();
        weaponController = GetComponent<WeaponControllerSimple>();

        if (inventory)
        {
            inventory.charms.OnChange += HandleCharmsChanged;
            inventory.lastAppliedComboEffects.OnChange += HandleComboEffectsChanged;
            inventory.OnCharmEffectRefreshedForClient += RequestTotalActionUpdate;
        }
    }

    private void OnDestroy()
    {
        if (inventory)
        {
            inventory.charms.OnChange -= HandleCharmsChanged;
            inventory.lastAppliedComboEffects.OnChange -= HandleComboEffectsChanged;
            inventory.OnCharmEffectRefreshedForClient -= RequestTotalActionUpdate;
        }
    }

    private void HandleCharmsChanged(Mirror.SyncIDictionary<ItemPosition, Charm_Basic>.Operation op, ItemPosition key, Charm_Basic item)
    {
        totalActionUpdateRequest = true;
    }

    private void HandleComboEffectsChanged(Mirror.SyncIDictionary<string, ComboEffectBase>.Operation op, string key, ComboEffectBase item)
    {
        totalActionUpdateRequest = true;
    }

    private void RequestTotalActionUpdate()
    {
        totalActionUpdateRequest = true;
    }

    private void Update()
    {
        // Changes only raise a flag; the lists are rebuilt once a frame however many arrived.
        if (totalActionUpdateRequest)
        {
            totalActionUpdateRequest = false;
            RefreshTotalAction();
        }
    }

    #region Total Actions
    private void RefreshTotalAction()
    {
        var magics = new List<Charm_Magic>();
        var actives = new List<IActiveCasting>();

        if (inventory)
        {
            foreach (Charm_Basic charm in inventory.charms.Values)
            {
                if (!charm)
                    continue;

                if (charm is Charm_Magic magic)
                {
                    if (!magics.Contains(magic))
                        magics.Add(magic);
                }
                else if (charm is IActiveCasting active)
                {
                    if (!actives.Contains(active))
                        actives.Add(active);
                }
            }

            foreach (ComboEffectBase combo in inventory.lastAppliedComboEffects.Values)
            {
                if (!combo || !combo.isEnabled)
                    continue;

                IActiveCasting[] skills = combo.RequestActiveCastingSkills();
                if (skills == null)
                    continue;

                foreach (IActiveCasting skill in skills)
                {
                    if (skill != null && !actives.Contains(skill))
                        actives.Add(skill);
                }
            }
        }

        bool changed = !SameItems(totalMagics, magics) || !SameItems(totalActives, actives);

        totalMagics.Clear();
        totalMagics.AddRange(magics);
        totalActives.Clear();
        totalActives.AddRange(actives);

        if (changed)
        {
            OnUpdatedTotalAction?.Invoke();
        }

        RefreshQuickSlotBindings();
    }

    private static bool SameItems<T>(List<T> a, List<T> b)
    {
        if (a.Count != b.Count)
            return false;

        for (int i = 0; i < a.Count; i++)
        {
            if (!EqualityComparer<T>.Default.Equals(a[i], b[i]))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Drops bindings to magic and actives the player no longer has, then puts new ones that
    /// allow it into free cast slots, in slot order.
    /// </summary>
    private void RefreshQuickSlotBindings()
    {
        bool anythingUpdated = false;

        foreach (QuickSlot slot in AllSlots())
        {
            if (slot.magic != null && (!slot.magic || !totalMagics.Contains(slot.magic)))
            {
                slot.magic = null;
                anythingUpdated = true;
            }

            if (slot.active != null && !totalActives.Contains(slot.active))
            {
                slot.active = null;
                anythingUpdated = true;
            }
        }

        foreach (Charm_Magic magic in totalMagics)
        {
            if (!magic.autoBindQuickSlotClientside || FindSlot(magic) != null)
                continue;

            QuickSlot free = FindFreeSlot();
            if (free == null)
                break;

            free.magic = magic;
            anythingUpdated = true;
        }

        foreach (IActiveCasting active in totalActives)
        {
            if (!active.autoBindQuickSlotClientside || FindSlot(active) != null)
                continue;

            QuickSlot free = FindFreeSlot();
            if (free == null)
                break;

            free.active = active;
            anythingUpdated = true;
        }

        if (anythingUpdated)
        {
            OnUpdatedQuickSlot?.Invoke(AreCastSlotsEmpty());
        }
    }
    #endregion

    #region Slots
    private IEnumerable<QuickSlot> AllSlots()
    {
        foreach (QuickSlot slot in quickSlots)
            yield return slot;
        foreach (QuickSlot slot in quickSlotsWeapon)
            yield return slot;
    }

    /// <summary>
    /// 0 to 7 are the cast slots, 100 to 102 the weapon slots; any other index has no slot.
    /// </summary>
    private QuickSlot GetSlot(int idx)
    {
        if (idx >= 0 && idx < quickSlots.Length)
            return quickSlots[idx];

        int weaponIdx = idx - WeaponSlotOffset;
        if (weaponIdx >= 0 && weaponIdx < quickSlotsWeapon.Length)
            return quickSlotsWeapon[weaponIdx];

        return null;
    }

    private QuickSlot FindSlot(Charm_Magic magic)
    {
        foreach (QuickSlot slot in AllSlots())
        {
            if (slot.magic == magic)
                return slot;
        }
        return null;
    }

    private QuickSlot FindSlot(IActiveCasting active)
    {
        foreach (QuickSlot slot in AllSlots())
        {
            if (slot.active == active)
                return slot;
        }
        return null;
    }

    private QuickSlot FindFreeSlot()
    {
        foreach (QuickSlot slot in quickSlots)
        {
            if (slot.IsEmpty)
                return slot;
        }
        return null;
    }

    private bool AreCastSlotsEmpty()
    {
        foreach (QuickSlot slot in quickSlots)
        {
            if (!slot.IsEmpty)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Binds a magic charm to slot idx. Binding the one already there takes it off (and it is not
    /// bound on its own again); a charm is in one slot at most.
    /// </summary>
    public void SetQuickSlot(int idx, Charm_Magic magic)
    {
        QuickSlot target = GetSlot(idx);
        if (target == null || magic == null)
            return;

        if (target.magic == magic)
        {
            magic.autoBindQuickSlotClientside = false;
            target.magic = null;
        }
        else
        {
            foreach (QuickSlot slot in AllSlots())
            {
                if (slot.magic == magic)
                    slot.magic = null;
            }

            target.Clear();
            target.magic = magic;
        }

        OnUpdatedQuickSlot?.Invoke(AreCastSlotsEmpty());
    }

    /// <summary>
    /// Same as the magic form, for an active ability.
    /// </summary>
    public void SetQuickSlot(int idx, IActiveCasting active)
    {
        QuickSlot target = GetSlot(idx);
        if (target == null || active == null)
            return;

        if (target.active == active)
        {
            active.autoBindQuickSlotClientside = false;
            target.active = null;
        }
        else
        {
            foreach (QuickSlot slot in AllSlots())
            {
                if (slot.active == active)
                    slot.active = null;
            }

            target.Clear();
            target.active = active;
        }

        OnUpdatedQuickSlot?.Invoke(AreCastSlotsEmpty());
    }

    /// <summary>
    /// Binds a weapon button (0 basic, 1 special, 2 reload) to slot idx, taking it off any other
    /// slot; binding the button already there empties the slot.
    /// </summary>
    public void SetQuickSlotWeapon(int idx, int weaponButton)
    {
        QuickSlot target = GetSlot(idx);
        if (target == null || weaponButton < WeaponButtonBasic || weaponButton > WeaponButtonReload)
            return;

        if (target.weaponButton == weaponButton)
        {
            target.weaponButton = -1;
        }
        else
        {
            foreach (QuickSlot slot in AllSlots())
            {
                if (slot.weaponButton == weaponButton)
                    slot.weaponButton = -1;
            }

            target.Clear();
            target.weaponButton = weaponButton;
        }

        OnUpdatedQuickSlot?.Invoke(AreCastSlotsEmpty());
    }

    /// <summary>
    /// Puts fire, sub fire and reload back on the weapon's own buttons and takes weapon buttons
    /// off the cast slots.
    /// </summary>
    public void ResetQuickSlotWeapon()
    {
        foreach (QuickSlot slot in quickSlots)
        {
            slot.weaponButton = -1;
        }

        for (int i = 0; i < quickSlotsWeapon.Length; i++)
        {
            quickSlotsWeapon[i].Clear();
            quickSlotsWeapon[i].weaponButton = i;
        }

        OnUpdatedQuickSlot?.Invoke(AreCastSlotsEmpty());
    }
    #endregion

    #region Cast
    /// <summary>
    /// Presses slot idx toward aimedPosition: a magic starts its cast, an active fires, a weapon
    /// button is pressed.
    /// </summary>
    public void Cast(int idx, Vector2 aimedPosition, UnitAvatar autoAimedTarget)
    {
        QuickSlot slot = GetSlot(idx);
        if (slot == null || !avatar || avatar.IsDead)
            return;

        Vector2 direction = aimedPosition - (Vector2)transform.position;
        QuickSlotType type = slot.Type;

        switch (type)
        {
            case QuickSlotType.Magic:
                if (skillController)
                {
                    skillController.CastStart(slot.magic, aimedPosition, autoAimedTarget);
                }
                break;
            case QuickSlotType.Active:
                slot.active.FireCasting(aimedPosition, autoAimedTarget);
                break;
            case QuickSlotType.Weapon_Basic:
                if (weaponController)
                {
                    // A press during a dash is the dash attack.
                    int dashAttack = avatar.CurrentDashModule && avatar.CurrentDashModule.IsDashing ? 1 : 0;
                    weaponController.AttackButtonDown(direction, dashAttack);
                }
                break;
            case QuickSlotType.Weapon_Special:
                if (weaponController)
                {
                    weaponController.SubAttackButtonDown(direction);
                }
                break;
            case QuickSlotType.Weapon_Reload:
                if (weaponController)
                {
                    weaponController.ReloadButtonDown(direction);
                }
                break;
            default:
                return;
        }

        pressedSlots[idx] = type;
    }

    /// <summary>
    /// Releases slot idx: a channelled magic stops, a weapon button goes up. A slot that was not
    /// pressed does nothing.
    /// </summary>
    public void CastStop(int idx)
    {
        if (!pressedSlots.TryGetValue(idx, out QuickSlotType type))
            return;

        pressedSlots.Remove(idx);

        switch (type)
        {
            case QuickSlotType.Magic:
                if (skillController)
                {
                    skillController.CastStop();
                }
                break;
            case QuickSlotType.Weapon_Basic:
                if (weaponController)
                {
                    weaponController.AttackButtonUp();
                }
                break;
            case QuickSlotType.Weapon_Special:
                if (weaponController)
                {
                    weaponController.SubAttackButtonUp();
                }
                break;
            case QuickSlotType.Weapon_Reload:
                if (weaponController)
                {
                    weaponController.ReloadButtonUp();
                }
                break;
        }
    }
    #endregion
}
