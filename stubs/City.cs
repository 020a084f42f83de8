// Stand-in for the game's city data (not the game): host: one JSON file read into the stand-in's registries.
using System.Collections.Generic;
using System.IO;
using BAModAPI;
using BigAmbitions.Items;
using Helpers;
using Newtonsoft.Json;
using UnityEngine.UI.Extensions.HelpSystem;

public sealed class StandInCity
{
    public GameVersion gameVersion;
    public List<BusinessType> businessTypes = new List<BusinessType>();
    public List<Item> items = new List<Item>();
    public List<Buildings.Building> buildings = new List<Buildings.Building>();
    public List<Buildings.Building> specialRivalSizes = new List<Buildings.Building>();
    public List<AiBusinessDefault> aiTemplates = new List<AiBusinessDefault>();
    public List<HelpStructureGroupEntry> helpGroups = new List<HelpStructureGroupEntry>();
    public GameInstance save;

    /// <summary>host: reads a city file into the stand-in; the save becomes current at city load.</summary>
    public static StandInCity Load(string path)
    {
        StandInCity city = JsonConvert.DeserializeObject<StandInCity>(File.ReadAllText(path));
        GameVersion.Current = city.gameVersion;
        BusinessTypeHelper.Types.Clear();
        ItemsGetter.Items.Clear();
        CompetitionHelper.GameTemplates.Clear();
        CompetitionHelper.ClearBusinessDefaults();
        AddressableChecksHelper.Keys.Clear();
        HelpSystem.GameGroups.Clear();
        foreach (BusinessType type in city.businessTypes) BusinessTypeHelper.Types[type.name] = type;
        foreach (Item item in city.items) ItemsGetter.Items[item.name] = item;
        BuildingHelper.allBuildings = city.buildings;
        BigAmbitions.Rivals.RivalsHelper.SpecialRivalSizes = city.specialRivalSizes;
        CompetitionHelper.GameTemplates.AddRange(city.aiTemplates);
        foreach (AiBusinessDefault template in city.aiTemplates)
            AddressableChecksHelper.Keys.Add("BusinessLogos/" + LogoHelper.GetBusinessNamePathSafe(template.businessName) + "/Small.jpg");
        HelpSystem.GameGroups.AddRange(city.helpGroups);
        return city;
    }
}
