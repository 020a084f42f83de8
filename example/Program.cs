// The start: one game session around BusinessBridge on the stand-in, plus a provider mod's registrations.
// dotnet run --project example -- [--data DIR] [--city FILE] [REGISTRATION.json ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BAModAPI;
using BigAmbitions.Mods;
using BigAmbitions.ModsInternal;
using BusinessBridge;
using Helpers;
using Localizor;
using Localizor.LanguageChangeEvent;
using Newtonsoft.Json;
using UI;
using UI.Notification;
using UnityEngine;
using UnityEngine.UI;

string data = Path.GetFullPath("example-data");
string cityFile = Path.Combine(AppContext.BaseDirectory, "city.json");
var registrationFiles = new List<string>();
// --data and --city consume the next argument through ++i, so the loop skips that value; every
// other argument is taken as a provider registration file.
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--data") data = Path.GetFullPath(args[++i]);
    else if (args[i] == "--city") cityFile = Path.GetFullPath(args[++i]);
    else registrationFiles.Add(Path.GetFullPath(args[i]));
}

// 1. The game's folders, the shared Harmony mod, the installed mod, its locale file and the city.
Application.persistentDataPath = data;
Application.dataPath = Path.Combine(data, "Game", "BigAmbitions_Data");
Directory.CreateDirectory(Application.dataPath);
Assembly.Load("0Harmony");
Assembly mod = typeof(BusinessBridgeApi).Assembly;
string modRoot = Path.Combine(data, "ModsLocal", "BusinessBridge");
Directory.CreateDirectory(Path.Combine(modRoot, "Localization"));
// Overwrites the copy in ModsLocal/BusinessBridge, so repeated runs against the same data folder
// succeed.
File.Copy(mod.Location, Path.Combine(modRoot, "BusinessBridge.dll"), true);
string locale = Path.Combine(modRoot, "Localization", "en.json");
File.Copy(Path.Combine(AppContext.BaseDirectory, "Localization", "en.json"), locale, true);
// Entry types are the mod assembly's classes that carry each load attribute; these lists decide
// which classes are created at game start and at city load.
List<Type> initEntries = Entries<ModEntryOnInitializationLoadAttribute>();
List<Type> cityEntries = Entries<ModEntryOnCityLoadAttribute>();
ModDiscoveryRegistry.Entries[ModActivationScope.Initialization] = initEntries.Select(Discovered).ToList();
ModDiscoveryRegistry.Entries[ModActivationScope.City] = cityEntries.Select(Discovered).ToList();
LocalizorManager.Load(locale);
StandInCity city = StandInCity.Load(cityFile);
// ModId is the mod root path; the initialization entry registers its options under context.ModId,
// so step 3 finds them under modRoot.
var context = new ModContext { ModId = modRoot, ModRootPath = modRoot, Logger = new ModLogger() };
Console.WriteLine($"== game start (data {data}, city {cityFile})");

// 2. Game start.
var loaded = initEntries.Select(t => (IModBigAmbitions)Activator.CreateInstance(t)).ToList();
foreach (IModBigAmbitions entry in loaded) entry.OnLoadAsync(context).Wait();

// 3. The Mods Settings page.
Console.WriteLine("== Mods Settings page");
var page = new GameObject("ModsSettings");
// ModOption.SpawnUi finds the ModOptionsViewController above the parent and clones its template
// row, so the template must be set and Content parented under the page first.
page.AddComponent<ModOptionsViewController>().modOptionsButtonPrefab = ModOptionsControl.CreateTemplate();
var content = new GameObject("Content");
content.transform.parent = page.transform;
var rows = new Dictionary<string, GameObject>();
// Throws KeyNotFoundException when the initialization entry registered nothing, because that entry
// only logs its own failures.
foreach (ModOption option in OptionsService.Registered[modRoot].Options)
{
    // A splitter spawns no row, so an unchanged child count is skipped; otherwise the new row is
    // the last child and is keyed by its label.
    int before = content.transform.children.Count;
    option.SpawnUi(content.transform, modRoot);
    if (content.transform.children.Count == before) continue;
    GameObject row = content.transform.children.Last().gameObject;
    rows[option.Label] = row;
    row.TryGetComponent(out ModOptionsControl control);
    // Single needs exactly one localization text in the row; its key is null in the template, so
    // only the caption is printed.
    string face = row.GetComponentsInChildren<TextLocalizationComponent>(true).Single().Key;
    Console.WriteLine($"  row: {control.Caption}" + (face == null ? "" : $" [{LocalizorManager.GetLocalization(face)}]"));
}

// 4. A provider mod registers its businesses.
var registeredTypes = new List<string>();
foreach (string file in registrationFiles)
{
    var registration = JsonConvert.DeserializeObject<AiBusinessRegistration>(File.ReadAllText(file));
    // Layout file names are taken relative to the registration file's folder and rewritten to full
    // paths before Register sees them.
    registration.LayoutFiles = registration.LayoutFiles.Select(f => Path.Combine(Path.GetDirectoryName(file), f)).ToList();
    RegistrationResult result = BusinessBridgeApi.Register(registration);
    Console.WriteLine($"== provider registers {Path.GetFileName(file)}: {result}");
    if (result.Accepted) registeredTypes.Add(registration.BusinessTypeName);
}

// 5. City load, with the in-game UI up.
Console.WriteLine("== city load");
// The save becomes current before the city entries load so their session can read it; it is
// cleared after city unload.
SaveGameManager.Current = city.save;
Notifications.onShow = (type, id, text, onClick) => Console.WriteLine($"  [toast {type}] {text}");
HudConfirm.onShow = (title, body, ok, cancel) => Console.WriteLine($"  [dialog] {title}\n{body}\n  [{ok}] [{cancel}]");
// These singletons must exist before the city entries load and before the late-load callbacks run.
new GameObject("HelpSystem").AddComponent<HelpSystem>();
new GameObject("CityManager").AddComponent<CityManager>();
new GameObject("BusinessLogoGenerator").AddComponent<BusinessLogoGenerator>();
var inCity = cityEntries.Select(t => (IModBigAmbitions)Activator.CreateInstance(t)).ToList();
foreach (IModBigAmbitions entry in inCity) entry.OnLoadAsync(context).Wait();
GlobalEvents.RaiseGameLoadedLate();
Console.WriteLine("  redrawn: " + string.Join(", ", CityManager.Instance.Redrawn));

// 6. The release notes, answered OK.
if (HudConfirm.isOpen)
{
    Console.WriteLine("== player answers the release notes: OK");
    HudConfirm.Answer(true);
}

// 7. The AI opens one business of each registered type; a new day begins.
Console.WriteLine("== AI opens businesses, then a new day");
// Numbers start at 100 and rise by one per opened business, so each registration gets its own
// address.
int number = 100;
foreach (string type in registeredTypes)
{
    AiBusinessDefault template = CompetitionHelper.GetAllBusinessDefaults().FirstOrDefault(t => t.businessTypeName == type);
    if (template == null) continue;
    var address = new Address { streetName = "Harbour Road", streetNumber = number++ };
    city.save.BuildingRegistrations.Add(new BuildingRegistration
    {
        Address = address, businessTypeName = type, BusinessName = template.businessName,
        businessOwnerRivalId = template.corporationRivalId, Neighborhood = "Harbour", creationDay = city.save.Day,
    });
    GlobalEvents.onBuildingRegistrationChange?.Invoke(address);
}
// The day advances before onNewDay fires, so the city entry's verification and sweep see the new
// day.
city.save.Day++;
GlobalEvents.onNewDay?.Invoke();

// 8. The player uses the options page in the city.
Console.WriteLine("== player presses Help");
Click("businessbridge_options_help");
Console.WriteLine($"  Help open at {HelpSystem.Instance.OpenSlug}: {HelpSystem.Instance.OpenPage}");
Console.WriteLine("  sidebar:\n    " + string.Join("\n    ", HelpSystem.Instance.Sidebar));
Console.WriteLine("== player switches the sanitized Player.log on");
// The toggle starts off, so this one click turns it on and sets
// SupportBundle.IncludeSanitisedPlayerLog before the bundle is made.
Click("businessbridge_options_include_player_log");
Console.WriteLine("== player presses Dump state");
Click("businessbridge_options_dump_state");
Console.WriteLine("== player presses Support bundle");
Click("businessbridge_options_support_bundle");
// Searches Documents and the data folder, skipping an empty or missing path, and picks the newest
// bundle by last write time.
string zip = new[] { Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), data }
    .Where(d => d.Length > 0 && Directory.Exists(d))
    .SelectMany(d => Directory.GetFiles(d, "BusinessBridge-Support-*.zip", SearchOption.AllDirectories))
    .OrderBy(File.GetLastWriteTimeUtc).LastOrDefault();
Console.WriteLine("  ZIP: " + (zip ?? "none"));

// 9. City unload, then game shutdown.
Console.WriteLine("== city unload");
// City entries unload before the game-start entries, the reverse of their load order.
foreach (IModBigAmbitions entry in inCity) entry.OnUnloadAsync().Wait();
SaveGameManager.Current = null;
Console.WriteLine("== game shutdown");
foreach (IModBigAmbitions entry in loaded) entry.OnUnloadAsync().Wait();

List<Type> Entries<T>() where T : Attribute => mod.GetTypes().Where(t => t.GetCustomAttribute<T>() != null).ToList();

DiscoveredModEntry Discovered(Type entry) =>
    new DiscoveredModEntry { ModId = modRoot, ModDisplayName = "BusinessBridge", ModFolder = modRoot, EntryType = entry };

// An unknown label finds no row and does nothing; a row must hold exactly one Button, or Single
// throws.
void Click(string optionLabel) =>
    (rows.TryGetValue(optionLabel, out GameObject row) ? row.GetComponentsInChildren<Button>(true).Single() : null)?.Click();
