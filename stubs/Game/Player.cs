// Stand-in for the game's Player, the local character (only the members the plugins use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player : Humanoid
{
    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild
    }

    // The values are those of the placement checks the plugins compare by number.
    private enum PlacementStatus
    {
        Valid = 0,
        Invalid = 1,
        BlockedByPlayer = 2,
        NoBuildZone = 3,
        PrivateZone = 4,
        MoreSpace = 5,
        NoTeleportArea = 6,
        ExtensionMissingStation = 7,
        WrongBiome = 8,
        NeedCultivated = 9
    }

    // One eaten food: what it still gives and how long it lasts.
    public partial class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_maxCarryWeight = 300f;
    public float m_autoPickupRange = 2f;
    public float m_maxAdrenaline = 100f;
    public float m_staminaRegen = 6f;
    public float m_eitrRegen = 2f;
    public float m_maxInteractDistance = 5f;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    private Skills m_skills;
    private float m_stamina;
    private float m_maxStamina;
    private float m_eitr;
    private float m_maxEitr;
    private float m_staminaRegenTimer;
    private float m_adrenaline;
    private static bool m_enableAutoPickup = true;
    private bool m_underRoof;
    private bool m_pvp;
    private long m_playerID;
    private string m_playerName = "";
    private int m_modelIndex;
    private string m_beardItem = "";
    private string m_hairItem = "";
    private Vector3 m_skinColor = Vector3.one;
    private Vector3 m_hairColor = Vector3.one;
    private ItemDrop.ItemData m_weaponLoaded;
    private List<Food> m_foods = new List<Food>();
    private HashSet<string> m_knownMaterial = new HashSet<string>();
    private Dictionary<string, string> m_knownTexts = new Dictionary<string, string>();
    private PieceTable m_buildPieces;
    private Piece m_selectedPiece;
    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    private CraftingStation m_currentStation;
    private int m_currentStationLevel = 1;
    private GameObject m_hovering;
    private Collider m_lastGroundCollider;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_faction = Faction.Players;
        m_playerID = GetInstanceID();
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        // The body whose animator plays the swings; its CharacterAnimEvent sets the speed each physics step.
        GameObject visual = new GameObject("Visual");
        visual.transform.SetParent(transform, false);
        m_animator = visual.AddComponent<Animator>();
        visual.AddComponent<CharacterAnimEvent>();
        gameObject.AddComponent<VisEquipment>();
        m_foods = new List<Food>();
        m_knownMaterial = new HashSet<string>();
        m_knownTexts = new Dictionary<string, string>();
        m_customData = new Dictionary<string, string>(m_customData);
        UpdateFood(0f);
        m_currentHealth = GetMaxHealth();
        m_stamina = m_maxStamina;
        m_eitr = m_maxEitr;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
    }

    // Each frame: foods wear off, stats regenerate, new items become known, items nearby are picked up, the ground
    // underfoot is noted, the holster button puts the hand items away.
    protected override void Update()
    {
        base.Update();
        if (IsDead())
        {
            return;
        }
        float dt = Time.deltaTime;
        UpdateFood(dt);
        UpdateRegen(dt);
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
        {
            if (!m_knownMaterial.Contains(item.m_shared.m_name))
            {
                AddKnownItem(item);
            }
        }
        AutoPickup(dt);
        if (Physics.Raycast(transform.position + Vector3.up, Vector3.down, out RaycastHit ground, 2f, LayerMask.GetMask("terrain")))
        {
            m_lastGroundCollider = ground.collider;
        }
        if (this == m_localPlayer)
        {
            if (ZInput.GetButtonDown("Hide"))
            {
                HideHandItems();
            }
            UpdatePlacement(TakeInput(), dt);
            UpdateHover(TakeInput());
        }
    }

    public static List<Player> GetAllPlayers()
    {
        return s_players;
    }

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player p in s_players)
        {
            if (Vector3.Distance(p.transform.position, point) < range)
            {
                players.Add(p);
            }
        }
    }

    public override bool IsPlayer()
    {
        return true;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public string GetPlayerName()
    {
        return m_playerName;
    }

    public void SetPlayerName(string name)
    {
        m_playerName = name;
    }

    public Skills GetSkills()
    {
        return m_skills;
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool playSound = true)
    {
        if (this == m_localPlayer && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
        }
    }

    public bool InIntro()
    {
        // This always returns false here. The game returns true while the arrival intro is
        // playing.
        return false;
    }

    public bool IsPVPEnabled()
    {
        return m_pvp;
    }

    public Heightmap.Biome GetCurrentBiome()
    {
        Heightmap hm = Heightmap.FindHeightmap(transform.position);
        return hm != null ? hm.GetBiome(transform.position) : Heightmap.Biome.Meadows;
    }

    public CraftingStation GetCurrentCraftingStation()
    {
        return m_currentStation;
    }

    public GameObject GetHoverObject()
    {
        return m_hovering;
    }

    // The nearest thing within reach that has a hover text is the one looked at; Use (E) uses it, the
    // alternative use while AltPlace (Shift) is held.
    private void UpdateHover(bool takeInput)
    {
        m_hovering = null;
        float best = m_maxInteractDistance;
        // Here the hover target is the nearest Hoverable within m_maxInteractDistance of the
        // player's position, whichever way the player faces. The game picks what a ray from the
        // camera hits.
        foreach (MonoBehaviour b in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
        {
            float d = b is Hoverable ? Vector3.Distance(b.transform.position, transform.position) : float.MaxValue;
            if (d <= best)
            {
                best = d;
                m_hovering = b.gameObject;
            }
        }
        if (takeInput && m_hovering != null && ZInput.GetButtonDown("Use"))
        {
            m_hovering.GetComponent<Interactable>()?.Interact(this, false, ZInput.GetButton("AltPlace"));
        }
    }

    public Collider GetLastGroundCollider()
    {
        return m_lastGroundCollider;
    }

    // ---------- looks ----------

    public int GetPlayerModel()
    {
        return m_modelIndex;
    }

    public void SetBeard(string name)
    {
        m_beardItem = name;
    }

    public string GetBeard()
    {
        return m_beardItem;
    }

    public void SetHair(string name)
    {
        m_hairItem = name;
    }

    public string GetHair()
    {
        return m_hairItem;
    }

    public void SetSkinColor(Vector3 color)
    {
        m_skinColor = color;
    }

    public void SetHairColor(Vector3 color)
    {
        m_hairColor = color;
    }

    // Stand-in helper: a new character keeps the looks of the creator's preview, as the game's new profile does.
    internal void SetLooks(Player preview)
    {
        m_modelIndex = preview.m_modelIndex;
        m_hairItem = preview.m_hairItem;
        m_beardItem = preview.m_beardItem;
        m_skinColor = preview.m_skinColor;
        m_hairColor = preview.m_hairColor;
    }

    // ---------- health, stamina, eitr and food ----------

    // Base values plus what every eaten food still gives.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    // Foods run out after their burn time; the maxima follow what is left.
    private void UpdateFood(float dt)
    {
        // Here a food gives its full value until its time runs out. In the game, what a food gives
        // fades gradually as its remaining time falls.
        foreach (Food food in m_foods.ToArray())
        {
            food.m_time -= dt;
            if (food.m_time <= 0f)
            {
                m_foods.Remove(food);
            }
        }
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp);
        m_maxStamina = stamina;
        m_maxEitr = eitr;
        m_stamina = Mathf.Min(m_stamina, m_maxStamina);
        m_eitr = Mathf.Min(m_eitr, m_maxEitr);
    }

    // Health regenerates slowly, stamina after a second without use, eitr steadily; status effects scale each.
    private void UpdateRegen(float dt)
    {
        float healthMul = 1f;
        m_seman.ModifyHealthRegen(ref healthMul);
        // Here health grows every frame by 1% of the maximum per second; for example, 100 max
        // health at multiplier 1 gives 1 point per second. The game heals in ticks every few
        // seconds by the eaten foods' regen values.
        Heal(GetMaxHealth() * 0.01f * healthMul * dt, false);
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer <= 0f && m_stamina < m_maxStamina)
        {
            float regen = m_staminaRegen;
            m_seman.ModifyStaminaRegen(ref regen);
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + regen * dt);
        }
        if (m_eitr < m_maxEitr)
        {
            float regen = m_eitrRegen;
            m_seman.ModifyEitrRegen(ref regen);
            m_eitr = Mathf.Min(m_maxEitr, m_eitr + regen * dt);
        }
    }

    public bool EatFood(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData s = item.m_shared;
        if (s.m_food <= 0f && s.m_foodStamina <= 0f && s.m_foodEitr <= 0f)
        {
            return false;
        }
        // Here the same food is refused for as long as it lasts. The game lets it be eaten again
        // once it has mostly worn off. The limit of three foods matches the game.
        if (m_foods.Exists(f => f.m_name == s.m_name) || m_foods.Count >= 3)
        {
            return false;
        }
        m_foods.Add(new Food { m_name = s.m_name, m_item = item, m_time = s.m_foodBurnTime, m_health = s.m_food, m_stamina = s.m_foodStamina, m_eitr = s.m_foodEitr });
        UpdateFood(0f);
        return true;
    }

    // Eats or drinks one of the item: food counts towards the maxima, a potion starts its status effect.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
        {
            return false;
        }
        StatusEffect se = item.m_shared.m_consumeStatusEffect;
        bool food = item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f;
        if (food && !EatFood(item))
        {
            return false;
        }
        if (se != null)
        {
            m_seman.AddStatusEffect(se, true);
        }
        if (inventory != null)
        {
            inventory.RemoveItem(item.m_shared.m_name, 1);
        }
        return true;
    }

    public float GetStamina()
    {
        return m_stamina;
    }

    public float GetMaxStamina()
    {
        return m_maxStamina;
    }

    public float GetEitr()
    {
        return m_eitr;
    }

    public float GetMaxEitr()
    {
        return m_maxEitr;
    }

    public float GetEitrPercentage()
    {
        return m_maxEitr > 0f ? m_eitr / m_maxEitr : 0f;
    }

    public override bool HaveStamina(float amount = 0f)
    {
        return m_stamina >= amount;
    }

    public override void UseStamina(float stamina)
    {
        if (stamina <= 0f)
        {
            return;
        }
        m_stamina = Mathf.Max(0f, m_stamina - stamina);
        m_staminaRegenTimer = 1f;
    }

    public override void AddStamina(float stamina)
    {
        m_stamina = Mathf.Clamp(m_stamina + stamina, 0f, m_maxStamina);
    }

    public override bool HaveEitr(float amount = 0f)
    {
        return m_eitr >= amount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UseEitr(float v)
    {
        if (v <= 0f)
        {
            return;
        }
        m_eitr = Mathf.Max(0f, m_eitr - v);
    }

    public override void AddEitr(float eitr)
    {
        m_eitr = Mathf.Clamp(m_eitr + eitr, 0f, m_maxEitr);
    }

    // ---------- adrenaline ----------

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddAdrenaline(float v)
    {
        m_adrenaline = Mathf.Clamp(m_adrenaline + v, 0f, GetMaxAdrenaline());
    }

    // Adrenaline builds only while a trinket is worn.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxAdrenaline()
    {
        return m_trinketItem != null ? m_maxAdrenaline : 0f;
    }

    // ---------- carrying, armour, movement ----------

    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return limit;
    }

    // The armour of every worn piece.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
        {
            if (item != null)
            {
                armor += item.GetArmor();
            }
        }
        m_seman.ModifyArmor(armor, ref armor);
        return armor;
    }

    // The sum of the movement modifiers of everything equipped.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentMovementModifier()
    {
        float mod = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
        {
            if (item != null)
            {
                mod += item.m_shared.m_movementModifier;
            }
        }
        return mod;
    }

    // A hit on the player wears one random worn piece by a share of the damage.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DamageArmorDurability(HitData hit)
    {
        List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
        {
            if (item != null && item.m_shared.m_useDurability)
            {
                worn.Add(item);
            }
        }
        if (worn.Count == 0)
        {
            return;
        }
        ItemDrop.ItemData hitItem = worn[Random.Range(0, worn.Count)];
        hitItem.m_durability = Mathf.Max(0f, hitItem.m_durability - hit.GetTotalDamage() * 0.5f);
    }

    // Armour soaks part of the hit first; then the hit lands as on any creature.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        bool blocked = base.BlockAttack(hit, attacker);
        float armor = GetBodyArmor();
        float total = hit.GetTotalDamage();
        if (armor > 0f && total > 0f)
        {
            // Here damage below half the armour becomes damage squared over twice the armour, and
            // larger damage loses the whole armour, never going below zero. The game uses damage
            // minus armour once the armour is under half the damage, and damage squared over four
            // times the armour otherwise. With armour 10, damage 30 leaves 20 in both, while
            // damage 4 leaves 0.8 here and 0.4 in the game.
            float after = total < armor / 2f ? total * total / (armor * 2f) : total - armor;
            hit.m_damage.Modify(Mathf.Max(0f, after) / total);
        }
        if (total > 0f)
        {
            DamageArmorDurability(hit);
        }
        return blocked;
    }

    // ---------- skills ----------

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override float GetSkillFactor(Skills.SkillType skill)
    {
        return m_skills.GetSkillFactor(skill);
    }

    // The skill factor with a small random spread.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRandomSkillFactor(Skills.SkillType skill)
    {
        float f = GetSkillFactor(skill);
        return Mathf.Clamp01(f + Random.value * 0.1f - 0.05f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        m_skills.RaiseSkill(skill, value);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSkillLevelup(Skills.SkillType skill, float level)
    {
        Message(MessageHud.MessageType.TopLeft, "Skill improved " + skill + ": " + (int)level, 0, null);
    }

    // ---------- items, recipes, crafting ----------

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddKnownItem(ItemDrop.ItemData item)
    {
        m_knownMaterial.Add(item.m_shared.m_name);
    }

    public bool IsKnownMaterial(string name)
    {
        return m_knownMaterial.Contains(name);
    }

    // Picks up the loose items within reach.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoPickup(float dt)
    {
        if (!m_enableAutoPickup || IsDead())
        {
            return;
        }
        foreach (ItemDrop drop in FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            if (drop == null || !drop.m_autoPickup || !drop.CanPickup() || Vector3.Distance(drop.transform.position, transform.position) > m_autoPickupRange)
            {
                continue;
            }
            if (m_inventory.CanAddItem(drop.m_itemData) && m_inventory.AddItem(drop.m_itemData))
            {
                Destroy(drop.gameObject);
            }
        }
    }

    // A recipe is offered once every material in it is known and its station (if any) is at hand.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        if (ObjectDB.instance == null)
        {
            return;
        }
        // Here a recipe is offered whenever all its materials are known at that moment. The game
        // keeps a list of learned recipes, adds a recipe once its materials become known, and
        // offers from that list.
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe == null || !recipe.m_enabled || recipe.m_item == null)
            {
                continue;
            }
            if (!RequiredCraftingStation(recipe, 1, false))
            {
                continue;
            }
            bool known = true;
            foreach (Piece.Requirement req in recipe.m_resources)
            {
                if (req.m_resItem != null && !m_knownMaterial.Contains(req.m_resItem.m_itemData.m_shared.m_name))
                {
                    known = false;
                }
            }
            if (known)
            {
                available.Add(recipe);
            }
        }
    }

    // A recipe's station is at hand when the player stands at a station of that name and level.
    public bool RequiredCraftingStation(Recipe recipe, int qualityLevel, bool checkLevel)
    {
        if (recipe.m_craftingStation == null)
        {
            return true;
        }
        return m_currentStation != null && m_currentStation.m_name == recipe.m_craftingStation.m_name
            && (!checkLevel || m_currentStationLevel >= recipe.m_minStationLevel + qualityLevel - 1);
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem == null)
            {
                continue;
            }
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.IsKnown ? !m_knownMaterial.Contains(name) : m_inventory.CountItems(name) < req.m_amount)
            {
                return false;
            }
        }
        return true;
    }

    // The inventory holds each material of the recipe at that quality level.
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel)
    {
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            // The discover argument is ignored here, so amounts are always counted. In the game,
            // discover only checks that each material is known.
            if (req.m_resItem != null && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(qualityLevel))
            {
                return false;
            }
        }
        return true;
    }

    // Takes each requirement's amount (for that quality level, times the multiplier) from the inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (req.m_resItem == null)
            {
                continue;
            }
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0)
            {
                m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
            }
        }
    }

    // The roll of an upgrade with an upgrader resource, 0..1: lower is better.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetItemUpgradeChance()
    {
        return Random.value;
    }

    private void SetWeaponLoaded(ItemDrop.ItemData weapon)
    {
        m_weaponLoaded = weapon;
    }

    // A weapon put away loses its load.
    internal void ResetLoadedWeapon(ItemDrop.ItemData item)
    {
        if (m_weaponLoaded == item)
        {
            m_weaponLoaded = null;
        }
    }

    // ---------- input and building ----------

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput()
    {
        return !IsDead() && (Console.instance == null || !Console.IsVisible());
    }

    public Piece GetSelectedPiece()
    {
        return m_selectedPiece;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetBuildStamina()
    {
        return m_buildPieces != null ? 10f : 0f;
    }

    // A selected piece shows as a ghost two metres ahead; it is valid where its biome allows it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_selectedPiece == null)
        {
            if (m_placementGhost != null)
            {
                Destroy(m_placementGhost);
                m_placementGhost = null;
            }
            return;
        }
        if (m_placementGhost == null)
        {
            m_placementGhost = Instantiate(m_selectedPiece.gameObject);
        }
        // Here the ghost always sits two metres ahead with the player's facing, and only biome and
        // cultivated ground are checked. The game aims the ghost with a ray from the camera and
        // also checks space, build zones, stations and more.
        Vector3 at = transform.position + transform.forward * 2f;
        m_placementGhost.transform.SetPositionAndRotation(at, transform.rotation);
        Heightmap hm = Heightmap.FindHeightmap(at);
        bool biomeOk = m_selectedPiece.m_onlyInBiome == Heightmap.Biome.None || (hm != null && (hm.GetBiome(at) & m_selectedPiece.m_onlyInBiome) != 0);
        m_placementStatus = !biomeOk ? PlacementStatus.WrongBiome
            : m_selectedPiece.m_cultivatedGroundOnly && (hm == null || !hm.IsCultivated(at)) ? PlacementStatus.NeedCultivated
            : PlacementStatus.Valid;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    private void SetPlacementGhostValid(bool valid)
    {
        Piece ghost = m_placementGhost != null ? m_placementGhost.GetComponent<Piece>() : null;
        if (ghost != null)
        {
            ghost.SetInvalidPlacementHeightlight(!valid);
        }
    }

    // The left mouse button places the selected piece.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacement(bool takeInput, float dt)
    {
        UpdatePlacementGhost(false);
        if (takeInput && m_selectedPiece != null && Input.GetKeyDown(KeyCode.Mouse0))
        {
            TryPlacePiece(m_selectedPiece);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryPlacePiece(Piece piece)
    {
        if (piece == null || m_placementGhost == null || m_placementStatus != PlacementStatus.Valid)
        {
            return false;
        }
        float stamina = GetBuildStamina();
        if (!HaveRequirements(piece, RequirementMode.CanBuild) || !HaveStamina(stamina))
        {
            return false;
        }
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true, false);
        ConsumeResources(piece.m_resources, 0, -1, 1);
        UseStamina(stamina);
        return true;
    }

    private bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool silent)
    {
        GameObject go = Instantiate(piece.gameObject, pos, rot);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null)
        {
            placed.SetCreator(GetPlayerID());
        }
        return true;
    }
}
