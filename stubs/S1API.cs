// Stand-in for S1API, the modding API over the game: item builders that put real definitions into
// the game's Registry, shop lookup over the game's shop interfaces, and the save lifecycle event.
using System.Linq;
using Il2CppScheduleOne;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;

namespace S1API.Items
{
    public enum ItemCategory { Product, Packaging, Growing, Tools, Furniture, Lighting, Cash, Consumable, Equipment, Ingredient, Decoration, Clothing }

    public enum LegalStatus { Legal, Illegal }

    /// <summary>An item definition in the game's registry, seen through the API.</summary>
    public class ItemDefinition(Il2CppScheduleOne.ItemFramework.ItemDefinition definition)
    {
        public string ID => definition.ID;

        public string Name => definition.Name;

        internal Il2CppScheduleOne.ItemFramework.ItemDefinition Game => definition;
    }

    /// <summary>A view model prefab that the game shows in the player's hand while the item is equipped.</summary>
    public sealed class Equippable(GameObject prefab)
    {
        public GameObject Prefab { get; } = prefab;
    }

    public static class ItemCreator
    {
        public static Storable.StorableItemBuilder CreateBuilder() => new();

        public static EquippableBuilder CreateEquippableBuilder() => new();
    }

    public sealed class EquippableBuilder
    {
        private GameObject prefab;
        private bool interact, pickUp;

        public EquippableBuilder CreateViewmodelEquippable(string name)
        {
            prefab = new GameObject(name);
            prefab.SetActive(false);
            return this;
        }

        public EquippableBuilder WithViewmodelTransform(Vector3 position, Vector3 rotation, Vector3 scale)
        {
            prefab.transform.localPosition = position;
            prefab.transform.localRotation = Quaternion.Euler(rotation);
            prefab.transform.localScale = scale;
            return this;
        }

        public EquippableBuilder WithInteraction(bool canInteract, bool canPickUp)
        {
            (interact, pickUp) = (canInteract, canPickUp);
            return this;
        }

        public Equippable Build() => new(prefab ?? throw new System.InvalidOperationException("No view model created"));
    }
}

namespace S1API.Items.Storable
{
    public sealed class StorableItemBuilder
    {
        private readonly StorableItemDefinition definition = new();

        public StorableItemBuilder WithBasicInfo(string id, string name, string description, ItemCategory category)
        {
            (definition.ID, definition.Name, definition.Description) = (id, name, description);
            definition.Category = (EItemCategory)(int)category;
            return this;
        }

        public StorableItemBuilder WithStackLimit(int limit)
        {
            definition.StackLimit = limit;
            return this;
        }

        public StorableItemBuilder WithPricing(float price, float resellMultiplier)
        {
            (definition.BasePurchasePrice, definition.ResellMultiplier) = (price, resellMultiplier);
            return this;
        }

        public StorableItemBuilder WithLegalStatus(LegalStatus status)
        {
            definition.legalStatus = (ELegalStatus)(int)status;
            return this;
        }

        public StorableItemBuilder WithIcon(Sprite icon)
        {
            definition.Icon = icon;
            return this;
        }

        public StorableItemBuilder WithEquippable(Equippable equippable)
        {
            definition.Equippable = equippable.Prefab;
            return this;
        }

        /// <summary>Adds the definition to the game's registry, replacing one with the same ID.</summary>
        public ItemDefinition Build()
        {
            if (string.IsNullOrEmpty(definition.ID)) throw new System.InvalidOperationException("Item has no ID");
            Registry.Instance.AddToRegistry(definition);
            return new ItemDefinition(definition);
        }
    }
}

namespace S1API.Shops
{
    public sealed class Shop(ShopInterface shop)
    {
        public string Name => shop.ShopName;

        public bool HasItem(string id) => shop.Listings.Any(listing => listing.Item?.ID == id);

        public bool AddItem(Items.ItemDefinition item)
        {
            if (item.Game is not StorableItemDefinition storable) return false;
            shop.Listings.Add(new ShopListing { Item = storable, Price = storable.BasePurchasePrice });
            return true;
        }
    }

    public static class ShopManager
    {
        public static Shop[] GetAllShops() => Object.FindObjectsOfType<ShopInterface>().Select(shop => new Shop(shop)).ToArray();

        public static Shop GetShopByName(string name)
        {
            ShopInterface shop = Object.FindObjectsOfType<ShopInterface>().FirstOrDefault(s => s.ShopName == name);
            return shop == null ? null : new Shop(shop);
        }
    }
}

namespace S1API.Lifecycle
{
    public static class GameLifecycle
    {
        static GameLifecycle() => Il2CppScheduleOne.Persistence.SaveManager.SaveStarting += () => OnSaveStart?.Invoke();

        /// <summary>Raised when the game begins writing a save.</summary>
        public static event System.Action OnSaveStart;
    }
}
