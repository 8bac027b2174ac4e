// Stand-in for the game's prefab data: builds the ZNetScene and ObjectDB with the prefabs the plugins name.
using System.Collections.Generic;
using UnityEngine;
using Type = ItemDrop.ItemData.ItemType;

public static partial class GamePrefabs
{
    // The prefabs live under an inactive root, as assets do: they never wake and are not found as world objects.
    private static GameObject s_root;
    private static readonly List<GameObject> s_prefabs = new List<GameObject>();
    private static readonly List<GameObject> s_items = new List<GameObject>();
    private static readonly List<Recipe> s_recipes = new List<Recipe>();

    // Materials and other stackable items: prefab name, stack size, weight.
    private static readonly (string, int, float)[] Materials =
    {
        ("Wood", 50, 2f), ("FineWood", 50, 2f), ("RoundLog", 50, 2f), ("ElderBark", 50, 2f), ("YggdrasilWood", 50, 2f),
        ("Blackwood", 50, 2f), ("Stone", 50, 2f), ("Flint", 50, 1f), ("Resin", 100, 0.3f), ("BoneFragments", 50, 0.5f),
        ("Feathers", 100, 0.1f), ("LeatherScraps", 50, 0.5f), ("DeerHide", 50, 1f), ("TrollHide", 50, 2f), ("WolfPelt", 50, 1f),
        ("Chitin", 50, 0.5f), ("Coal", 50, 2f), ("CopperOre", 30, 10f), ("Copper", 30, 8f), ("TinOre", 30, 10f), ("Tin", 30, 8f),
        ("Bronze", 30, 8f), ("Iron", 30, 12f), ("Silver", 30, 8f), ("BlackMetal", 30, 12f), ("BlackMarble", 50, 2f),
        ("Softtissue", 50, 0.5f), ("Flametal", 30, 12f), ("FlametalNew", 30, 12f), ("Obsidian", 50, 2f), ("FreezeGland", 50, 0.1f),
        ("Coins", 999, 0.01f), ("Acorn", 50, 0.1f), ("BeechSeeds", 100, 0.1f), ("BirchSeeds", 100, 0.1f), ("FirCone", 50, 0.1f),
        ("PineCone", 50, 0.1f), ("CarrotSeeds", 100, 0.1f), ("TurnipSeeds", 100, 0.1f), ("OnionSeeds", 100, 0.1f),
        ("Barley", 50, 0.5f), ("Flax", 50, 0.5f), ("Honey", 50, 0.2f), ("MeadBaseHealthMinor", 1, 1f), ("RawMeat", 20, 1f)
    };

    // Food: prefab name, health, stamina, eitr, seconds it lasts, health regen per tick.
    private static readonly (string, float, float, float, float, float)[] Foods =
    {
        ("Raspberry", 7, 20, 0, 600, 1), ("Blueberries", 8, 25, 0, 600, 1), ("Cloudberry", 13, 40, 0, 900, 1),
        ("Carrot", 10, 32, 0, 900, 1), ("Turnip", 18, 55, 0, 1200, 1), ("Onion", 13, 40, 0, 900, 1),
        ("Mushroom", 15, 15, 0, 900, 1), ("MushroomYellow", 10, 0, 13, 600, 1), ("Dandelion", 10, 10, 0, 600, 1), ("Thistle", 10, 10, 0, 600, 1),
        ("CookedMeat", 30, 10, 0, 1200, 2), ("QueensJam", 14, 44, 0, 1200, 2), ("CarrotSoup", 15, 45, 0, 1500, 2),
        ("Eyescream", 21, 65, 0, 1500, 1), ("FeastMeadows", 35, 35, 0, 3000, 3), ("MeadHealthMinor", 0, 0, 0, 0, 0)
    };

    // Trophies: prefab name; every creature below drops its own.
    private static readonly string[] Trophies =
    {
        "TrophyBoar", "TrophyDeer", "TrophyNeck", "TrophyWolf", "TrophyTroll", "TrophyLox", "TrophyWraith", "TrophySkeleton",
        "TrophyGreydwarfShaman", "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen", "TrophyGoblinKing",
        "TrophySeekerQueen", "TrophyFader", "TrophyBerserkir"
    };

    // Creatures: prefab name, health, boss, trophy, trophy chance, the biome they spawn in.
    private static readonly (string, float, bool, string, float, Heightmap.Biome)[] Creatures =
    {
        ("Boar", 10, false, "TrophyBoar", 0.15f, Heightmap.Biome.Meadows), ("Deer", 10, false, "TrophyDeer", 0.5f, Heightmap.Biome.Meadows),
        ("Neck", 5, false, "TrophyNeck", 0.15f, Heightmap.Biome.Meadows), ("Hen", 10, false, null, 0f, Heightmap.Biome.None),
        ("Greydwarf_Shaman", 60, false, "TrophyGreydwarfShaman", 0.1f, Heightmap.Biome.BlackForest),
        ("Troll", 600, false, "TrophyTroll", 0.5f, Heightmap.Biome.BlackForest), ("Skeleton", 40, false, "TrophySkeleton", 0.1f, Heightmap.Biome.BlackForest),
        ("Wraith", 100, false, "TrophyWraith", 0.05f, Heightmap.Biome.Swamp), ("Wolf", 80, false, "TrophyWolf", 0.1f, Heightmap.Biome.Mountain),
        ("Lox", 1000, false, "TrophyLox", 0.1f, Heightmap.Biome.Plains), ("Berserkir", 1200, false, "TrophyBerserkir", 0.1f, Heightmap.Biome.None),
        ("Eikthyr", 500, true, "TrophyEikthyr", 1f, Heightmap.Biome.None), ("gd_king", 2500, true, "TrophyTheElder", 1f, Heightmap.Biome.None),
        ("Bonemass", 5000, true, "TrophyBonemass", 1f, Heightmap.Biome.None), ("Dragon", 7500, true, "TrophyDragonQueen", 1f, Heightmap.Biome.None),
        ("GoblinKing", 10000, true, "TrophyGoblinKing", 1f, Heightmap.Biome.None), ("SeekerQueen", 12500, true, "TrophySeekerQueen", 1f, Heightmap.Biome.None),
        ("Fader", 15000, true, "TrophyFader", 1f, Heightmap.Biome.None)
    };

    // What a creature drops beside its trophy.
    private static readonly Dictionary<string, string> Goods = new Dictionary<string, string>
    {
        { "Boar", "RawMeat" }, { "Deer", "DeerHide" }, { "Wolf", "WolfPelt" }, { "Troll", "TrollHide" }
    };

    // Plain effect prefabs (a particle system each).
    private static readonly string[] Effects =
    {
        "vfx_HealthUpgrade", "fx_guardstone_activate", "vfx_Potion_health_medium", "vfx_Potion_health_minor", "shaman_heal_aoe",
        "fx_DragonRoar", "fx_fireball_staff_explosion", "fx_iceshard_hit", "vfx_FireballHit", "vfx_Frost", "vfx_RockHit",
        "bombdynamite_explosion"
    };

    // A ZNetScene with these prefabs: its Awake runs with the list filled.
    internal static void NewScene(List<GameObject> prefabs)
    {
        GameObject sceneObject = new GameObject("_NetScene");
        sceneObject.SetActive(false);
        sceneObject.AddComponent<ZNetScene>().m_prefabs = new List<GameObject>(prefabs);
        sceneObject.SetActive(true);
    }

    // Called once by the host at start: creates every prefab, then the ZNetScene and the ObjectDB (their Awake runs
    // with the lists filled), and the EnvMan with the weathers.
    public static void Create()
    {
        s_prefabs.Clear();
        s_items.Clear();
        s_recipes.Clear();
        s_root = new GameObject("GamePrefabs");
        s_root.SetActive(false);
        Object.DontDestroyOnLoad(s_root);
        foreach ((string name, int stack, float weight) in Materials)
        {
            Item(name, Type.Material, weight, stack);
        }
        foreach ((string name, float health, float stamina, float eitr, float time, float regen) in Foods)
        {
            ItemDrop.ItemData.SharedData food = Item(name, Type.Consumable, 0.5f, 10);
            food.m_food = health;
            food.m_foodStamina = stamina;
            food.m_foodEitr = eitr;
            food.m_foodBurnTime = time;
            food.m_foodRegen = regen;
        }
        // The healing mead: 50 health over its 10 s.
        SE_Stats healing = ScriptableObject.CreateInstance<SE_Stats>();
        healing.name = "Potion_health_minor";
        healing.m_name = "$se_potion_healthminor";
        healing.m_ttl = 10f;
        healing.m_healthOverTime = 50f;
        healing.m_healthOverTimeInterval = 1f;
        Drop("MeadHealthMinor").m_itemData.m_shared.m_consumeStatusEffect = healing;
        foreach (string name in Trophies)
        {
            Item(name, Type.Trophy, 2f, 20);
        }
        Item("Ruby", Type.Material, 0.1f, 50).m_value = 20;
        CreateGear();
        CreateWorld();
        CreateRecipes();
        CreateCreatures();
        // Each effect prefab is only a bare object with an empty particle system, without the
        // sounds and visuals of the game's effects.
        foreach (string name in Effects)
        {
            Prefab(name).AddComponent<ParticleSystem>();
        }

        NewScene(s_prefabs);

        GameObject dbObject = new GameObject("_ObjectDB");
        dbObject.SetActive(false);
        ObjectDB db = dbObject.AddComponent<ObjectDB>();
        db.m_items = new List<GameObject>(s_items);
        db.m_recipes = new List<Recipe>(s_recipes);
        db.m_StatusEffects = StatusEffects();
        dbObject.SetActive(true);

        GameObject envObject = new GameObject("_EnvMan");
        envObject.SetActive(false);
        // Only five weathers, defined by name and the wet, cold and freezing flags. The game's
        // environments also carry wind, light, fog and particles, none of which exist here.
        envObject.AddComponent<EnvMan>().m_environments = new List<EnvSetup>
        {
            new EnvSetup { m_name = "Clear" },
            new EnvSetup { m_name = "Rain", m_isWet = true },
            new EnvSetup { m_name = "Snow", m_isCold = true, m_isFreezingAtNight = true },
            new EnvSetup { m_name = "SnowStorm", m_isFreezing = true },
            new EnvSetup { m_name = "Ashrain" }
        };
        envObject.SetActive(true);
    }

    // Weapons, tools and armour.
    private static void CreateGear()
    {
        Weapon("ArrowFlint", Type.Ammo, Skills.SkillType.Bows, 0.02f, 100).m_damages.m_pierce = 22f;
        Weapon("ArrowBronze", Type.Ammo, Skills.SkillType.Bows, 0.02f, 100).m_damages.m_pierce = 32f;
        Weapon("BoltIron", Type.Ammo, Skills.SkillType.Crossbows, 0.02f, 100).m_damages.m_pierce = 52f;
        Weapon("KnifeChitin", Type.OneHandedWeapon, Skills.SkillType.Knives, 0.3f, 1).m_damages.m_slash = 20f;
        Weapon("SwordBronze", Type.OneHandedWeapon, Skills.SkillType.Swords, 0.8f, 1).m_damages.m_slash = 35f;
        Weapon("SwordSilver", Type.OneHandedWeapon, Skills.SkillType.Swords, 0.8f, 1).m_damages.m_slash = 75f;
        Weapon("Club", Type.OneHandedWeapon, Skills.SkillType.Clubs, 2f, 1).m_damages.m_blunt = 12f;
        ItemDrop.ItemData.SharedData axe = Weapon("AxeBronze", Type.OneHandedWeapon, Skills.SkillType.Axes, 2f, 1);
        axe.m_damages.m_slash = 30f;
        axe.m_damages.m_chop = 40f;
        axe.m_attack.m_attackChainLevels = 3;
        ItemDrop.ItemData.SharedData pickaxe = Weapon("PickaxeAntler", Type.TwoHandedWeapon, Skills.SkillType.Pickaxes, 2f, 1);
        pickaxe.m_damages.m_pickaxe = 20f;
        pickaxe.m_damages.m_pierce = 10f;
        ItemDrop.ItemData.SharedData spear = Weapon("SpearFlint", Type.OneHandedWeapon, Skills.SkillType.Spears, 1.5f, 1);
        spear.m_damages.m_pierce = 20f;
        spear.m_blockPower = 10f;
        spear.m_secondaryAttack.m_attackType = Attack.AttackType.Projectile;
        ItemDrop.ItemData.SharedData staff = Weapon("StaffFireball", Type.TwoHandedWeapon, Skills.SkillType.ElementalMagic, 3f, 1);
        staff.m_damages.m_fire = 30f;
        staff.m_attack.m_attackType = Attack.AttackType.Projectile;
        staff.m_attack.m_attackStamina = 0f;
        staff.m_attack.m_attackEitr = 10f;
        ItemDrop.ItemData.SharedData bow = Weapon("Bow", Type.Bow, Skills.SkillType.Bows, 1f, 1);
        bow.m_damages.m_pierce = 22f;
        bow.m_drawStaminaDrain = 10f;
        bow.m_attack.m_attackType = Attack.AttackType.Projectile;
        ItemDrop.ItemData.SharedData crossbow = Weapon("CrossbowArbalest", Type.Bow, Skills.SkillType.Crossbows, 4f, 1);
        crossbow.m_reloadTime = 3.2f;
        crossbow.m_attack.m_requiresReload = true;
        Weapon("Torch", Type.Torch, Skills.SkillType.Clubs, 1f, 1).m_damages.m_fire = 10f;
        Weapon("ShieldWood", Type.Shield, Skills.SkillType.Blocking, 4f, 1).m_blockPower = 10f;
        Weapon("ShieldBronzeBuckler", Type.Shield, Skills.SkillType.Blocking, 3f, 1).m_blockPower = 28f;
        Weapon("Hoe", Type.Tool, Skills.SkillType.None, 2f, 1).m_name = "$item_hoe";
        Weapon("Cultivator", Type.Tool, Skills.SkillType.None, 2f, 1).m_name = "$item_cultivator";
        Weapon("FistGold_BloodLightning", Type.OneHandedWeapon, Skills.SkillType.Unarmed, 1f, 1);
        Weapon("FistGold_FrostFire", Type.OneHandedWeapon, Skills.SkillType.Unarmed, 1f, 1);
        Child(Find("FistGold_BloodLightning"), "attach", "VFX (2)");
        Child(Find("FistGold_FrostFire"), "attach", "Burny vfx");
        Armor("HelmetLeather", Type.Helmet, 2f, 0f);
        Armor("ArmorLeatherChest", Type.Chest, 3f, 0f);
        Armor("ArmorLeatherLegs", Type.Legs, 3f, 0f);
        Armor("CapeDeerHide", Type.Shoulder, 1f, 0f);
        Armor("HelmetBronze", Type.Helmet, 6f, 0f);
        Armor("ArmorBronzeChest", Type.Chest, 8f, -0.05f);
        Armor("ArmorBronzeLegs", Type.Legs, 8f, -0.05f);
        Armor("ArmorIronChest", Type.Chest, 14f, -0.1f);
        Armor("HelmetTrollLeather", Type.Helmet, 4f, 0f);
        Armor("ArmorTrollLeatherChest", Type.Chest, 6f, 0f);
        Armor("ArmorTrollLeatherLegs", Type.Legs, 6f, 0f);
        Armor("CapeTrollHide", Type.Shoulder, 1f, 0f);
        Armor("ArmorRagsChest", Type.Chest, 1f, 0f);
        Armor("ArmorRagsLegs", Type.Legs, 1f, 0f);
        Armor("HelmetFenring", Type.Helmet, 8f, 0f);
        Armor("ArmorFenringChest", Type.Chest, 8f, 0f);
        Armor("ArmorFenringLegs", Type.Legs, 8f, 0f);
        Armor("HelmetRoot", Type.Helmet, 10f, 0f);
        Armor("ArmorRootChest", Type.Chest, 10f, 0f);
        Armor("ArmorRootLegs", Type.Legs, 10f, 0f);
        Armor("CapeLox", Type.Shoulder, 1f, 0f);
        Armor("HelmetDrake", Type.Helmet, 20f, 0f);
        Armor("ArmorWolfChest", Type.Chest, 20f, -0.05f);
        Armor("ArmorWolfLegs", Type.Legs, 20f, -0.05f);
        Armor("CapeWolf", Type.Shoulder, 1f, 0f);
        Armor("HelmetIron", Type.Helmet, 14f, 0f);
        Armor("ArmorIronLegs", Type.Legs, 14f, -0.1f);
        Armor("HelmetPadded", Type.Helmet, 26f, 0f);
        Armor("ArmorPaddedCuirass", Type.Chest, 26f, -0.1f);
        Armor("ArmorPaddedGreaves", Type.Legs, 26f, -0.1f);
        Armor("HelmetCarapace", Type.Helmet, 32f, 0f);
        Armor("ArmorCarapaceChest", Type.Chest, 32f, -0.05f);
        Armor("ArmorCarapaceLegs", Type.Legs, 32f, -0.05f);
        Armor("HelmetMage", Type.Helmet, 8f, 0f);
        Armor("ArmorMageChest", Type.Chest, 8f, 0f);
        Armor("ArmorMageLegs", Type.Legs, 8f, 0f);
        Armor("BeltStrength", Type.Utility, 0f, 0f);
        Armor("TrinketBronzeStamina", Type.Trinket, 0f, 0f).m_maxAdrenaline = 40f;
        // The creator's hair and beard styles that the races' look presets name.
        foreach (int n in new[] { 1, 5, 6, 11, 13, 24 })
        {
            Item("Hair" + n, Type.Customization, 0f, 1).m_name = "$customization_hair" + n.ToString("00");
        }
        foreach (int n in new[] { 1, 2, 3, 5, 17, 18 })
        {
            Item("Beard" + n, Type.Customization, 0f, 1).m_name = "$customization_beard" + n.ToString("00");
        }
        // The Forge of Potential idols: the chance that an upgrade with them works, and that it breaks the item.
        for (int tier = 0; tier <= 6; tier++)
        {
            foreach (string kind in new[] { "Weapon", "Armor" })
            {
                ItemDrop.ItemData.SharedData idol = Item("Upgrader" + tier + kind, Type.Material, 1f, 10);
                idol.m_upgradeChance = 0.6f - tier * 0.05f;
                idol.m_breakChance = tier * 0.02f;
            }
        }
    }

    // The recipes, once the stations exist. The forge's weapons take a Forge of Potential idol of their tier to upgrade.
    private static void CreateRecipes()
    {
        Recipe("ArrowFlint", 20, "piece_workbench", "Wood:8", "Flint:2", "Feathers:2");
        Recipe("ArrowBronze", 20, "forge", "Wood:8", "Bronze:1", "Feathers:2");
        Recipe("BoltIron", 20, "forge", "Wood:8", "Iron:1", "Feathers:2");
        Recipe("KnifeChitin", 1, "piece_workbench", "Chitin:4", "LeatherScraps:2");
        Recipe("SwordBronze", 1, "forge", "Wood:2", "Bronze:8", "LeatherScraps:2", "Upgrader1Weapon:0");
        Recipe("SwordSilver", 1, "forge", "Wood:2", "Silver:40", "Iron:5", "LeatherScraps:3", "Upgrader3Weapon:0");
        Recipe("AxeBronze", 1, "forge", "Wood:4", "Bronze:8", "Upgrader1Weapon:0");
        Recipe("Club", 1, null, "Wood:6");
        Recipe("Torch", 1, null, "Wood:1", "Resin:1");
        Recipe("Bow", 1, "piece_workbench", "Wood:10", "LeatherScraps:8");
        Recipe("CrossbowArbalest", 1, "forge", "BlackMetal:20", "Iron:4", "RoundLog:10", "Upgrader5Weapon:0");
        Recipe("ShieldWood", 1, "piece_workbench", "Wood:10", "Resin:4");
        Recipe("ShieldBronzeBuckler", 1, "forge", "Bronze:10", "Wood:4");
        Recipe("Hoe", 1, "piece_workbench", "Wood:5", "Stone:2");
        Recipe("Cultivator", 1, "forge", "Copper:5", "Wood:5");
        Recipe("HelmetLeather", 1, "piece_workbench", "DeerHide:6");
        Recipe("ArmorLeatherChest", 1, "piece_workbench", "DeerHide:6");
        Recipe("ArmorLeatherLegs", 1, "piece_workbench", "DeerHide:6");
        Recipe("CapeDeerHide", 1, "piece_workbench", "DeerHide:4", "BoneFragments:5");
        Recipe("HelmetBronze", 1, "forge", "Bronze:5", "DeerHide:2");
        Recipe("ArmorBronzeChest", 1, "forge", "Bronze:5", "DeerHide:2");
        Recipe("ArmorBronzeLegs", 1, "forge", "Bronze:5", "DeerHide:2");
        Recipe("ArmorIronChest", 1, "forge", "Iron:20", "DeerHide:2");
        Recipe("QueensJam", 4, "piece_cauldron", "Raspberry:8", "Blueberries:6");
        Recipe("CarrotSoup", 1, "piece_cauldron", "Mushroom:1", "Carrot:3");
        Recipe("Eyescream", 1, "piece_cauldron", "FreezeGland:4", "Blueberries:2");
        Recipe("FeastMeadows", 1, "piece_cauldron", "CookedMeat:4", "Carrot:4", "Honey:2");
        Recipe("MeadBaseHealthMinor", 1, "piece_cauldron", "Honey:10", "Blueberries:5", "Raspberry:10", "Dandelion:1");
    }

    // Stations, chests, plants, trees, rocks and the other things of the world.
    private static void CreateWorld()
    {
        Station("piece_workbench", "$piece_workbench");
        Station("forge", "$piece_forge");
        Station("piece_cauldron", "$piece_cauldron");
        Chest("piece_chest_wood", 5, 2);
        Chest("piece_chest", 6, 2);
        Chest("piece_chest_warderobe", 7, 3);
        Built("bed").AddComponent<Bed>();
        Built("guard_stone").AddComponent<PrivateArea>();
        Built("piece_shieldgenerator").AddComponent<ShieldGenerator>();
        Built("piece_TrainingDummy");
        Built("piece_beehive").AddComponent<Beehive>().m_honeyItem = Drop("Honey");
        Built("fermenter").AddComponent<Fermenter>().m_conversion.Add(new Fermenter.ItemConversion
        {
            m_from = Drop("MeadBaseHealthMinor"), m_to = Drop("MeadHealthMinor")
        });
        CookingStation spit = Built("piece_cookingstation").AddComponent<CookingStation>();
        spit.m_overCookedItem = Drop("Coal");
        spit.m_conversion.Add(new CookingStation.ItemConversion { m_from = Drop("RawMeat"), m_to = Drop("CookedMeat"), m_cookTime = 25f });
        Smelter smelter = Built("smelter").AddComponent<Smelter>();
        smelter.m_fuelItem = Drop("Coal");
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Drop("CopperOre"), m_to = Drop("Copper") });
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Drop("TinOre"), m_to = Drop("Tin") });
        Prefab("Haldor").AddComponent<Trader>();
        Vegvisir stone = Networked("Vegvisir_Eikthyr").AddComponent<Vegvisir>();
        stone.m_locations.Add(new Vegvisir.VegvisrLocation { m_locationName = "Eikthyrnir", m_pinName = "$enemy_eikthyr" });
        Networked("Vegvisir_GDKing").AddComponent<Vegvisir>().m_locations.Add(new Vegvisir.VegvisrLocation
        {
            m_locationName = "GDKing", m_pinName = "$enemy_gdking"
        });

        foreach ((string name, string item, float respawn) in new[]
        {
            ("Pickable_Carrot", "Carrot", 0f), ("Pickable_Turnip", "Turnip", 0f), ("Pickable_Onion", "Onion", 0f),
            ("Pickable_Barley", "Barley", 0f), ("Pickable_Flax", "Flax", 0f), ("RaspberryBush", "Raspberry", 300f),
            ("BlueberryBush", "Blueberries", 300f), ("CloudberryBush", "Cloudberry", 300f), ("Pickable_Mushroom", "Mushroom", 240f),
            ("Pickable_Dandelion", "Dandelion", 240f), ("Pickable_Thistle", "Thistle", 240f),
            ("Pickable_SeedCarrot", "CarrotSeeds", 0f)
        })
        {
            Pickable pickable = Networked(name).AddComponent<Pickable>();
            pickable.m_itemPrefab = Find(item);
            pickable.m_respawnTimeMinutes = respawn;
            pickable.gameObject.AddComponent<Collider>().size = new Vector3(0.5f, 0.5f, 0.5f);
        }

        foreach (string tree in new[] { "Beech1", "Birch1", "Oak1", "FirTree", "Pinetree_01" })
        {
            GameObject log = Networked(tree + "_log");
            log.AddComponent<TreeLog>().m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData
            {
                m_item = Find("Wood"), m_stackMin = 10, m_stackMax = 10
            });
            TreeBase standing = Networked(tree).AddComponent<TreeBase>();
            standing.m_logPrefab = log;
            standing.m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = Find("Wood"), m_stackMin = 5, m_stackMax = 5 });
        }
        Networked("Beech_Stub").AddComponent<Destructible>().m_destructibleType = DestructibleType.Tree;
        Networked("MineRock_Tin").AddComponent<MineRock>();
        Networked("rock4_copper").AddComponent<MineRock5>();

        Sapling("sapling_carrot", "Pickable_Carrot", "CarrotSeeds", true);
        Sapling("sapling_turnip", "Pickable_Turnip", "TurnipSeeds", true);
        Sapling("Beech_Sapling", "Beech1", "BeechSeeds", false);

        Prefab("_SpawnList").AddComponent<SpawnSystemList>();
    }

    // The creatures, each with its trophy as a drop.
    private static void CreateCreatures()
    {
        SpawnSystemList spawns = Find("_SpawnList").GetComponent<SpawnSystemList>();
        foreach ((string name, float health, bool boss, string trophy, float chance, Heightmap.Biome biome) in Creatures)
        {
            GameObject go = Networked(name);
            bool animal = name == "Deer" || name == "Hen" || name == "Boar" || name == "Neck";
            Character character = animal ? go.AddComponent<Character>() : go.AddComponent<Humanoid>();
            // The name key drops the prefab name's underscores: gd_king is $enemy_gdking.
            character.m_name = "$enemy_" + name.ToLowerInvariant().Replace("_", "");
            character.m_health = health;
            character.m_boss = boss;
            // Bosses, the undead, the animals, and the other creatures their land's monsters.
            character.m_faction = boss ? Character.Faction.Boss
                : name == "Skeleton" || name == "Wraith" ? Character.Faction.Undead : animal ? character.m_faction
                : biome == Heightmap.Biome.Mountain ? Character.Faction.MountainMonsters
                : biome == Heightmap.Biome.Plains ? Character.Faction.PlainsMonsters : Character.Faction.ForestMonsters;
            // Boars, wolves and lox are tameable: monster minds that can follow their tamer.
            bool tameable = name == "Boar" || name == "Wolf" || name == "Lox";
            if (animal && !tameable)
            {
                go.AddComponent<AnimalAI>();
            }
            else
            {
                go.AddComponent<MonsterAI>();
            }
            // Every creature that is not an animal gets the Club as its only default item. In the
            // game, each creature carries attack items of its own.
            if (!animal)
            {
                ((Humanoid)character).m_defaultItems = new[] { Find("Club") };
            }
            if (tameable)
            {
                go.AddComponent<Tameable>();
            }
            CharacterDrop drops = go.AddComponent<CharacterDrop>();
            if (trophy != null)
            {
                drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = Find(trophy), m_chance = chance });
            }
            if (Goods.TryGetValue(name, out string good))
            {
                drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = Find(good), m_amountMin = 1, m_amountMax = 2 });
            }
            if (biome != Heightmap.Biome.None)
            {
                spawns.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = go, m_biome = biome });
            }
        }
        Child(Find("Wraith"), "Visual", "evil_smoke _world");
    }

    private static List<StatusEffect> StatusEffects()
    {
        List<StatusEffect> list = new List<StatusEffect>();
        // These are plain SE_Stats with only a name, a display token and a duration. The stat
        // changes, regeneration and damage that the game's Wet, Rested or Poison apply are not
        // set, so holding them changes no numbers.
        foreach ((string name, float ttl) in new[] { ("Wet", 120f), ("Cold", 0f), ("Freezing", 0f), ("Frost", 5f), ("Rested", 480f), ("Poison", 10f) })
        {
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = name;
            se.m_name = "$se_" + name.ToLowerInvariant() + "_name";
            se.m_ttl = ttl;
            list.Add(se);
        }
        SE_Burning burning = ScriptableObject.CreateInstance<SE_Burning>();
        burning.name = "Burning";
        burning.m_name = "$se_burning_name";
        burning.m_ttl = 5f;
        list.Add(burning);
        return list;
    }

    private static GameObject Prefab(string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_root.transform, false);
        s_prefabs.Add(go);
        return go;
    }

    private static GameObject Networked(string name)
    {
        GameObject go = Prefab(name);
        go.AddComponent<ZNetView>();
        return go;
    }

    private static GameObject Built(string name)
    {
        GameObject go = Networked(name);
        go.AddComponent<Piece>().m_name = "$piece_" + name;
        return go;
    }

    private static GameObject Find(string name)
    {
        return s_prefabs.Find(g => g.name == name);
    }

    private static ItemDrop Drop(string name)
    {
        return Find(name).GetComponent<ItemDrop>();
    }

    private static void Child(GameObject parent, string path, string name)
    {
        GameObject holder = new GameObject(path);
        holder.transform.SetParent(parent.transform, false);
        GameObject child = new GameObject(name);
        child.transform.SetParent(holder.transform, false);
        child.AddComponent<ParticleSystem>();
    }

    private static ItemDrop.ItemData.SharedData Item(string name, Type type, float weight, int stack)
    {
        GameObject go = Prefab(name);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = go;
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        // The name token is always the prefab name in lower case, so "Wood" gives $item_wood. For
        // some items this is not the game's own token.
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_itemType = type;
        shared.m_weight = weight;
        shared.m_maxStackSize = stack;
        // The art is missing: each item's icon is a blank placeholder.
        shared.m_icons = new[] { Sprite.Create(new Texture2D(64, 64), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f)) };
        s_items.Add(go);
        return shared;
    }

    private static ItemDrop.ItemData.SharedData Weapon(string name, Type type, Skills.SkillType skill, float weight, int stack)
    {
        ItemDrop.ItemData.SharedData shared = Item(name, type, weight, stack);
        shared.m_skillType = skill;
        shared.m_useDurability = stack == 1;
        shared.m_maxQuality = stack == 1 ? 4 : 1;
        return shared;
    }

    private static ItemDrop.ItemData.SharedData Armor(string name, Type type, float armor, float movement)
    {
        ItemDrop.ItemData.SharedData shared = Item(name, type, armor > 0f ? armor : 1f, 1);
        shared.m_armor = armor;
        shared.m_armorPerLevel = armor > 0f ? 2f : 0f;
        shared.m_movementModifier = movement;
        shared.m_useDurability = true;
        shared.m_maxQuality = 4;
        return shared;
    }

    // A recipe for the item: the station's prefab name (null for none) and "prefab:amount" for each material; an idol
    // ("Upgrader...") is the upgrader resource, one a level.
    private static void Recipe(string item, int amount, string station, params string[] resources)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item;
        recipe.m_item = Drop(item);
        recipe.m_amount = amount;
        recipe.m_craftingStation = station != null ? Find(station).GetComponent<CraftingStation>() : null;
        List<Piece.Requirement> requirements = new List<Piece.Requirement>();
        foreach (string resource in resources)
        {
            string[] part = resource.Split(':');
            int count = int.Parse(part[1]);
            // Upgrade costs follow a single rule here: half the crafting amount, but at least one.
            // Bronze:8 costs 4 a level, and an idol listed as 0 costs 1 a level. The game instead
            // gives each requirement its own per-level amount.
            requirements.Add(new Piece.Requirement { m_resItem = Drop(part[0]), m_amount = count, m_amountPerLevel = Mathf.Max(1, count / 2),
                m_upgraderResource = part[0].StartsWith("Upgrader") });
        }
        recipe.m_resources = requirements.ToArray();
        s_recipes.Add(recipe);
    }

    private static void Station(string name, string token)
    {
        Built(name).AddComponent<CraftingStation>().m_name = token;
    }

    private static void Chest(string name, int width, int height)
    {
        Container chest = Built(name).AddComponent<Container>();
        chest.m_width = width;
        chest.m_height = height;
    }

    private static void Sapling(string name, string grown, string seeds, bool cultivated)
    {
        GameObject go = Built(name);
        Piece piece = go.GetComponent<Piece>();
        piece.m_cultivatedGroundOnly = cultivated;
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = Drop(seeds), m_amount = 1 } };
        Plant plant = go.AddComponent<Plant>();
        plant.m_grownPrefabs = new[] { Find(grown) };
        plant.m_needCultivatedGround = cultivated;
        go.AddComponent<Collider>().size = new Vector3(0.2f, 1f, 0.2f);
    }
}
