// Stand-in for the game's AI businesses, layouts, items, buildings and logos (not the game).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Events;

public enum AiBusinessGoodsSource { ResaleOnly, Wholesale, Import }

public sealed class LogoSettings
{
    public string logoShape;

    public LogoSettings Clone() => (LogoSettings)MemberwiseClone();
}

public sealed class SignAppearanceSettings
{
    public string signType;
    public bool signLight;
    public bool lamp;
}

public sealed class OpeningHourSlot
{
    public OpeningHourSlot(int startingHour, int endingHour)
    {
        this.startingHour = startingHour;
        this.endingHour = endingHour;
    }

    public int startingHour;
    public int endingHour;
}

public sealed class ScheduleDay
{
    public DayOfWeek day;
    public bool isOpen;
    public List<OpeningHourSlot> openingHourSlots = new List<OpeningHourSlot>();
    public List<OpeningHourSlot> workShifts = new List<OpeningHourSlot>();
}

public class AiBusinessDefault : ScriptableObject
{
    public string businessTypeName;
    public string businessName;
    public string buildingLayout;
    public string corporationRivalId;
    public AiBusinessGoodsSource goodsSource;
    public LogoSettings logoSettings;
    public SignAppearanceSettings signAppearanceSettings;
    public List<ScheduleDay> schedule = new List<ScheduleDay>();
}

public sealed class BusinessType
{
    public string name;
    public string suitableBuildingType;
    public string[] logoShapes;
    public List<string> tags = new List<string>();
    public List<string> primaryProducts = new List<string>();

    public bool HasTag(string tag) => tags.Contains(tag);
    public bool IsPrimaryProduct(string item) => primaryProducts.Contains(item);
}

public static class BusinessTypeHelper
{
    /// <summary>host: the business types the game knows, by name.</summary>
    public static readonly Dictionary<string, BusinessType> Types = new Dictionary<string, BusinessType>();

    public static BusinessType GetData(string name) => name != null && Types.TryGetValue(name, out BusinessType type) ? type : null;
}

public sealed class BusinessLayoutSet
{
    public string BusinessType;
    public string BuildingSize;
    public int BuildingVersion;
    public string LayoutName;
    public List<BusinessLayoutSets.Item> Items = new List<BusinessLayoutSets.Item>();
}

public enum LogoSize { Small, Medium, Large }

public static class LogoHelper
{
    public static string GetModdedBusinessLogosFolder() => Path.Combine(Application.persistentDataPath, "ModdedBusinessLogos");

    public static string GetBusinessNamePathSafe(string name) =>
        string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '_' : c));
}

public static class AddressableChecksHelper
{
    /// <summary>host: the keys of the logos the game ships for its own businesses.</summary>
    public static readonly HashSet<string> Keys = new HashSet<string>();

    public static bool IsValidAddressableKey(string key) => Keys.Contains(key);
}

/// <summary>The game's logo renderer, not rebuilt: it writes a small blank placeholder image per size.</summary>
public class BusinessLogoGenerator : InstanceBehavior<BusinessLogoGenerator>
{
    // A 1x1 white baseline JPEG.
    private const string BlankJpeg =
        "/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDABALDA4MChAODQ4SERATGCgaGBYWGDEjJR0oOjM9PDkzODdASFxOQERXRTc4UG1RV19iZ2hnPk1xeXBkeFxlZ2P/wAALCAABAAEBAREA" +
        "/8QAFAABAAAAAAAAAAAAAAAAAAAAB//EABQQAQAAAAAAAAAAAAAAAAAAAAD/2gAIAQEAAD8AQH//2Q==";

    public static void Create(string businessName, LogoSettings settings, string folder, bool isPlayer, UnityAction done)
    {
        Directory.CreateDirectory(folder);
        foreach (LogoSize size in Enum.GetValues(typeof(LogoSize)))
            File.WriteAllBytes(Path.Combine(folder, Extensions.EnumHelpers.ToStringFast(size) + ".jpg"), Convert.FromBase64String(BlankJpeg));
        done?.Invoke();
    }
}

public sealed class CityBuildingController
{
    private readonly CityManager _city;
    private readonly Address _address;

    internal CityBuildingController(CityManager city, Address address)
    {
        _city = city;
        _address = address;
    }

    public void UpdateSign() => _city.Redrawn.Add("sign at " + _address);
}

public class CityManager : InstanceBehavior<CityManager>
{
    /// <summary>host: what was redrawn, in order.</summary>
    public readonly List<string> Redrawn = new List<string>();

    public CityBuildingController FindCityBuildingController(Address address) =>
        SaveGameManager.Current?.BuildingRegistrations.Any(r => r.Address.Equals(address)) == true
            ? new CityBuildingController(this, address) : null;

    public void UpdateBillboardsFromBusiness(string businessName) => Redrawn.Add("billboards of " + businessName);
}

namespace Extensions
{
    public static class EnumHelpers
    {
        public static string ToStringFast(this LogoSize size) => size.ToString();
    }
}

namespace Buildings
{
    public sealed class Building
    {
        public string BuildingType;
        public string BuildingSize;
        public int BuildingVersion;
    }
}

namespace Blueprints
{
    public sealed class BuildingSizeInfo
    {
        public BuildingSizeInfo(string size, int version)
        {
            Size = size;
            Version = version;
        }

        public string Size { get; }
        public int Version { get; }
    }
}

namespace Helpers
{
    public static class BuildingHelper
    {
        public static List<Buildings.Building> allBuildings = new List<Buildings.Building>();
    }

    public static class CompetitionHelper
    {
        /// <summary>host: the game's own AI templates, loaded when the cache is empty.</summary>
        public static readonly List<AiBusinessDefault> GameTemplates = new List<AiBusinessDefault>();

        private static AiBusinessDefault[] BusinessDefaultsCached;
        private static readonly Dictionary<string, AiBusinessDefault[]> BusinessDefaultsByType = new Dictionary<string, AiBusinessDefault[]>();

        public static AiBusinessDefault[] GetAllBusinessDefaults() => BusinessDefaultsCached ?? (BusinessDefaultsCached = GameTemplates.ToArray());

        public static AiBusinessDefault[] GetBusinessDefaultsByType(string type)
        {
            if (!BusinessDefaultsByType.TryGetValue(type, out AiBusinessDefault[] defaults))
                BusinessDefaultsByType[type] = defaults = GetAllBusinessDefaults().Where(d => d.businessTypeName == type).ToArray();
            return defaults;
        }

        public static void ClearBusinessDefaults()
        {
            BusinessDefaultsCached = null;
            BusinessDefaultsByType.Clear();
        }
    }
}

namespace BigAmbitions.Tags
{
    public static class TagRef
    {
        public static class Businesstag
        {
            public const string allowplayercreation = "ba:businesstag_allowplayercreation";
        }
    }
}

namespace BigAmbitions.Rivals
{
    public static class RivalsHelper
    {
        /// <summary>host: the building sizes special rivals may operate in.</summary>
        public static List<Buildings.Building> SpecialRivalSizes = new List<Buildings.Building>();

        public static bool IsBuildingSuitableForSpecialRival(string buildingType, Blueprints.BuildingSizeInfo size) =>
            SpecialRivalSizes.Any(b => b.BuildingType == buildingType && b.BuildingSize == size.Size && b.BuildingVersion == size.Version);
    }
}

namespace BigAmbitions.Items
{
    [Flags]
    public enum ItemType { None = 0, Goods = 1, Raw = 2, Furniture = 4, Equipment = 8 }

    public sealed class Item
    {
        public string name;
        public ItemType type;
        public bool isADemandedProduct;
    }

    public static class ItemsGetter
    {
        /// <summary>host: the game's items by name.</summary>
        public static readonly Dictionary<string, Item> Items = new Dictionary<string, Item>();

        public static Item GetByName(string name, bool logIfMissing) => name != null && Items.TryGetValue(name, out Item item) ? item : null;
    }

    public sealed class PlayerItemPurchaserSettings
    {
        public bool enabled;
        public string itemName;
    }
}

namespace BusinessLayoutSets
{
    using BigAmbitions.Items;

    public class Item
    {
        public string itemName;
        public PlayerItemPurchaserSettings playerItemPurchaserSettings;
    }

    /// <summary>Reads an object as T, or as the subtype of T its "$type" names.</summary>
    public sealed class TypeJsonConverter<T> : JsonConverter<T> where T : class
    {
        public override bool CanWrite => false;

        public override T ReadJson(JsonReader reader, Type objectType, T existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            JObject data = JObject.Load(reader);
            string name = (string)data["$type"];
            Type type = name == null ? typeof(T)
                : typeof(T).Assembly.GetTypes().FirstOrDefault(t => t.Name == name && typeof(T).IsAssignableFrom(t))
                  ?? throw new JsonSerializationException("unknown " + typeof(T).Name + " type " + name);
            var value = (T)Activator.CreateInstance(type);
            data.Remove("$type");
            serializer.Populate(data.CreateReader(), value);
            return value;
        }

        public override void WriteJson(JsonWriter writer, T value, JsonSerializer serializer) => throw new NotSupportedException();
    }

    public static class BusinessLayoutSetHelper
    {
        private static readonly Dictionary<string, BusinessLayoutSet> All = new Dictionary<string, BusinessLayoutSet>();

        /// <summary>The game's layout registry.</summary>
        public static Dictionary<string, BusinessLayoutSet> GetAllBusinessLayoutSets() => All;

        /// <summary>Reads a layout file; null when it can't.</summary>
        public static BusinessLayoutSet Deserialize(string path)
        {
            try
            {
                return JsonConvert.DeserializeObject<BusinessLayoutSet>(File.ReadAllText(path),
                    new JsonSerializerSettings { Converters = { new TypeJsonConverter<Item>() } });
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
