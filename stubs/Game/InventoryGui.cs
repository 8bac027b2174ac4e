// Stand-in for the game's InventoryGui (only the members the plugins use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// The inventory window with the player's grid, a container's grid and crafting. Tab opens or closes
// it in the world, Escape closes it. DoCrafting crafts m_craftRecipe, or upgrades m_craftUpgradeItem.
public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    public EffectList m_craftItemDoneEffects = new EffectList();
    public EffectList m_moveItemEffects = new EffectList();
    private InventoryGrid m_containerGrid;
    private Container m_currentContainer;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private bool m_visible;
    // The crafting panel: each recipe offered here, with whether its materials are at hand.
    private readonly List<KeyValuePair<Recipe, bool>> m_availableRecipes = new List<KeyValuePair<Recipe, bool>>();

    private void Awake()
    {
        instance = this;
        m_playerGrid = new GameObject("PlayerGrid").AddComponent<InventoryGrid>();
        m_playerGrid.transform.SetParent(transform, false);
        m_containerGrid = new GameObject("ContainerGrid").AddComponent<InventoryGrid>();
        m_containerGrid.transform.SetParent(transform, false);
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (m_visible && (player == null || ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("Inventory")))
        {
            Hide();
        }
        else if (!m_visible && player != null && ZInput.GetButtonDown("Inventory"))
        {
            Show(null);
        }
        if (m_visible)
        {
            m_playerGrid.UpdateInventory(player.GetInventory(), player, null);
            m_containerGrid.gameObject.SetActive(m_currentContainer != null);
            if (m_currentContainer != null)
            {
                m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, null);
            }
            List<Recipe> recipes = new List<Recipe>();
            player.GetAvailableRecipes(ref recipes);
            UpdateRecipeList(recipes);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipeList(List<Recipe> recipes)
    {
        m_availableRecipes.Clear();
        foreach (Recipe recipe in recipes)
        {
            m_availableRecipes.Add(new KeyValuePair<Recipe, bool>(recipe, Player.m_localPlayer.HaveRequirements(recipe, false, 1)));
        }
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
    }

    // Crafts when the inventory holds the resources: a new item made by the player, or the upgrade
    // item one quality higher. With an upgrader resource the upgrade rolls the player's upgrade
    // chance (lower is better): under the upgrader's success chance it succeeds, above one minus
    // its break chance the item breaks. The resources are paid in every case.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        if (recipe == null || recipe.m_item == null)
        {
            return;
        }
        Inventory inventory = player.GetInventory();
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (quality > recipe.m_item.m_itemData.m_shared.m_maxQuality
            || (m_craftUpgradeItem != null && !inventory.ContainsItem(m_craftUpgradeItem)))
        {
            return;
        }
        ItemDrop.ItemData.SharedData upgrader = null;
        foreach (Piece.Requirement r in recipe.m_resources)
        {
            if (r.m_resItem != null && inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.GetAmount(quality))
            {
                return;
            }
            if (r.m_resItem != null && r.m_upgraderResource)
            {
                upgrader = r.m_resItem.m_itemData.m_shared;
            }
        }
        if (m_craftUpgradeItem == null)
        {
            ItemDrop.ItemData item = recipe.m_item.m_itemData.Clone();
            item.m_dropPrefab = recipe.m_item.gameObject;
            item.m_stack = recipe.m_amount;
            item.m_quality = 1;
            item.m_durability = item.GetMaxDurability();
            item.m_crafterID = player.GetPlayerID();
            item.m_crafterName = player.GetPlayerName();
            if (!inventory.AddItem(item))
            {
                return;
            }
        }
        else
        {
            float roll = upgrader != null ? player.GetItemUpgradeChance() : 0f;
            if (upgrader == null || roll < upgrader.m_upgradeChance)
            {
                m_craftUpgradeItem.m_quality = quality;
                m_craftUpgradeItem.m_durability = m_craftUpgradeItem.GetMaxDurability();
            }
            else if (roll > 1f - upgrader.m_breakChance)
            {
                inventory.RemoveItem(m_craftUpgradeItem);
            }
        }
        player.ConsumeResources(recipe.m_resources, quality, -1, 1);
    }
}
