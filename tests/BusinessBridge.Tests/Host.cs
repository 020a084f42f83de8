/*
 * Plays the game's part for every test. Init runs once when the assembly loads; it builds a
 * temporary home holding the game's data folder, the mod root and an earlier log, and loads the
 * English strings. LoadCityData reads the city afresh. LoadCity makes its save current, routes
 * toasts and dialogs into lists, creates the Help, city and logo objects and then loads the city
 * entries; UnloadCity undoes all of it. OpenOptions builds the Mods Settings page from the
 * game-start entry. All this state is static or on disk, which is why the assembly turns off
 * parallel tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BAModAPI;
using BigAmbitions.Mods;
using BusinessBridge;
using Localizor;
using UI;
using UI.Notification;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BusinessBridge.Tests
{
    /// <summary>The game's part for the tests: scratch folders, the mod's entries, a city and its UI.</summary>
    internal static class Host
    {
        /// <summary>
        /// Home is a fresh temporary folder. Data mirrors the game's data folder inside it, and
        /// ModRoot lies inside Data.
        /// </summary>
        internal static string Home, Data, ModRoot, EarlierLog;
        internal static StandInCity City;
        /// <summary>
        /// Each toast is kept as "type: text"; the list fills while a city is loaded and is emptied
        /// by HostTest's constructor. LastToastClick holds the click action of the newest toast.
        /// </summary>
        internal static readonly List<string> Toasts = new List<string>();
        internal static readonly List<string> Dialogs = new List<string>();
        internal static Action LastToastClick;
        /// <summary>
        /// These are the exact instances LoadCity loaded. Entries creates new ones on every call,
        /// and UnloadCity must unload these same objects.
        /// </summary>
        private static readonly List<IModBigAmbitions> CityEntries = new List<IModBigAmbitions>();

        [ModuleInitializer]
        internal static void Init()
        {
            Home = Directory.CreateTempSubdirectory("businessbridge-tests-").FullName;
            // HOME points into the scratch folder, so paths the mod builds from the user's home
            // stay inside it.
            Environment.SetEnvironmentVariable("HOME", Home);
            Data = Path.Combine(Home, ".config", "unity3d", "BigAmbitions");
            // Besides the mod, the Unity Debug log writes Player.log here, which the privacy test
            // relies on.
            Application.persistentDataPath = Data;
            Application.dataPath = Path.Combine(Home, "Game", "BigAmbitions_Data");
            ModRoot = Path.Combine(Data, "ModsLocal", "BusinessBridge");
            Directory.CreateDirectory(ModRoot);
            string logs = Path.Combine(Data, "BusinessBridge", "Logs");
            Directory.CreateDirectory(logs);
            EarlierLog = "log of an earlier run\n";
            // An earlier run's log sits in the live log's place; the game-start entry is expected
            // to move it to businessbridge-prev.log.
            File.WriteAllText(Path.Combine(logs, "businessbridge.log"), EarlierLog);
            // Reading the type loads the Harmony assembly now, before any mod code runs.
            _ = typeof(HarmonyLib.Harmony).Assembly;
            LocalizorManager.Load(Path.Combine(AppContext.BaseDirectory, "Localization", "en.json"));
        }

        /// <summary>A provider's TeaShop registration: a layout file (small) and an inline layout (medium).</summary>
        internal static AiBusinessRegistration TeaShop(params AiBusinessTemplate[] templates)
        {
            // The file is rewritten in the same place on every call, so repeated registrations
            // point at identical content.
            string file = Path.Combine(Home, "provider", "teashop_standard.json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, Layout("building_s", "Tea"));
            // Both layouts are named teashop_standard and differ in size, which gives the keys
            // TeaShop|building_s|1|teashop_standard and TeaShop|building_m|1|teashop_standard.
            return new AiBusinessRegistration
            {
                ProviderId = "test.teashop", BusinessTypeName = "TeaShop", LayoutName = "teashop_standard",
                TemplateDonorBusinessType = "Supermarket", LayoutFiles = { file },
                LayoutContents = { new AiBusinessLayout("teashop_standard", Layout("building_m", "Cup")) },
                Templates = templates.ToList(),
            };
        }

        /// <summary>
        /// Builds a one-line layout JSON: Layout("building_s", "Tea") gives a TeaShop at
        /// building_s, version 1, with a ProductShelf that buys Tea and a CashRegister.
        /// </summary>
        internal static string Layout(string size, string product, string type = "TeaShop") =>
            "{ \"BusinessType\": \"" + type + "\", \"BuildingSize\": \"" + size + "\", \"BuildingVersion\": 1, \"Items\": ["
            + " { \"itemName\": \"ProductShelf\", \"playerItemPurchaserSettings\": { \"enabled\": true, \"itemName\": \"" + product + "\" } },"
            + " { \"itemName\": \"CashRegister\" } ] }";

        /// <summary>
        /// Import and an empty rival are the defaults; the dump shows them as goods Import rival
        /// ''.
        /// </summary>
        internal static AiBusinessTemplate Template(string name, AiBusinessGoodsSource source = AiBusinessGoodsSource.Import, string rival = "") =>
            new AiBusinessTemplate { BusinessName = name, GoodsSource = source, CorporationRivalId = rival };

        internal static AiBusinessDefault[] Cache() => Helpers.CompetitionHelper.GetAllBusinessDefaults();

        /// <summary>
        /// ModId is the root path itself, which is why options are looked up under ModRoot.
        /// </summary>
        internal static ModContext Context() =>
            new ModContext { ModId = ModRoot, ModRootPath = ModRoot, Logger = new ModLogger() };

        /// <summary>
        /// Instantiates every type in the mod's assembly that carries the attribute, making new
        /// instances on each call.
        /// </summary>
        internal static List<IModBigAmbitions> Entries<T>() where T : Attribute =>
            typeof(BusinessBridgeApi).Assembly.GetTypes().Where(t => t.IsDefined(typeof(T), false))
                .Select(t => (IModBigAmbitions)Activator.CreateInstance(t)).ToList();

        /// <summary>Reads the test city afresh, the save not yet current.</summary>
        internal static void LoadCityData() => City = StandInCity.Load(Path.Combine(AppContext.BaseDirectory, "city.json"));

        /// <summary>City load with the in-game UI up, then the game-loaded callbacks.</summary>
        internal static void LoadCity()
        {
            // The save becomes current and the UI hooks and game objects come up before the
            // entries load, so the entries find the city and its UI ready. RaiseGameLoadedLate
            // comes last.
            SaveGameManager.Current = City.save;
            Notifications.onShow = (type, id, text, click) => { Toasts.Add(type + ": " + text); LastToastClick = click; };
            HudConfirm.onShow = (title, body, ok, cancel) => Dialogs.Add(title + "\n" + body);
            new GameObject("HelpSystem").AddComponent<HelpSystem>();
            new GameObject("CityManager").AddComponent<CityManager>();
            new GameObject("BusinessLogoGenerator").AddComponent<BusinessLogoGenerator>();
            CityEntries.AddRange(Entries<ModEntryOnCityLoadAttribute>());
            // Wait blocks on each entry's load in turn, in the order Entries found them.
            foreach (IModBigAmbitions entry in CityEntries) entry.OnLoadAsync(Context()).Wait();
            GlobalEvents.RaiseGameLoadedLate();
        }

        internal static void UnloadCity()
        {
            // With no city loaded, the list is empty and the instances are null, so every Dispose
            // can call UnloadCity without failing.
            foreach (IModBigAmbitions entry in CityEntries) entry.OnUnloadAsync().Wait();
            CityEntries.Clear();
            SaveGameManager.Current = null;
            Notifications.onShow = null;
            HudConfirm.onShow = null;
            HudConfirm.isOpen = false;
            // Destroying the owning GameObject runs OnDestroy on each of its components.
            foreach (UnityEngine.Object live in new UnityEngine.Object[] { HelpSystem.Instance, CityManager.Instance, BusinessLogoGenerator.Instance })
                if (live != null) UnityEngine.Object.Destroy(((Component)live).gameObject);
        }

        /// <summary>Game start, then the Mods Settings page: the mod's rows spawned from the game's button template, by label.</summary>
        internal static (IModBigAmbitions Entry, Dictionary<string, GameObject> Rows, Transform Content) OpenOptions()
        {
            // A fresh game-start entry whose load registers the options under ModRoot.
            IModBigAmbitions entry = Entries<ModEntryOnInitializationLoadAttribute>().Single();
            entry.OnLoadAsync(Context()).Wait();
            var page = new GameObject("ModsSettings");
            page.AddComponent<BigAmbitions.ModsInternal.ModOptionsViewController>().modOptionsButtonPrefab =
                BigAmbitions.ModsInternal.ModOptionsControl.CreateTemplate();
            var content = new GameObject("Content");
            content.transform.parent = page.transform;
            var rows = new Dictionary<string, GameObject>();
            foreach (ModOption option in OptionsService.Registered[ModRoot].Options)
            {
                option.SpawnUi(content.transform, ModRoot);
                // A spawned row is the newest child of Content; options without a label are not
                // keyed.
                if (option.Label != null) rows[option.Label] = content.transform.children.Last().gameObject;
            }
            return (entry, rows, content.transform);
        }

        /// <summary>
        /// Single fails the test unless the row holds exactly one Button, counting inactive ones.
        /// </summary>
        internal static void Click(GameObject row) => row.GetComponentsInChildren<UnityEngine.UI.Button>(true).Single().Click();

        internal static string Log() => File.ReadAllText(Path.Combine(Data, "BusinessBridge", "Logs", "businessbridge.log"));
    }

    /// <summary>Each test starts at the main menu with the test city's data, and leaves no city or registration behind.</summary>
    public abstract class HostTest : IDisposable
    {
        protected HostTest()
        {
            Host.LoadCityData();
            Host.Toasts.Clear();
            Host.Dialogs.Clear();
        }

        public void Dispose()
        {
            Host.UnloadCity();
            // Removes the provider that every TeaShop registration uses, and the layouts the
            // game's dictionary keeps between tests.
            BusinessBridgeApi.UnregisterProvider("test.teashop");
            BusinessLayoutSets.BusinessLayoutSetHelper.GetAllBusinessLayoutSets().Clear();
        }
    }
}
