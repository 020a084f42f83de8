// Stand-in for the game's mod loading, options page and localization (not the game).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BigAmbitions.Mods;
using Localizor;
using Localizor.LanguageChangeEvent;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

namespace BAModAPI
{
    public interface IModBigAmbitions
    {
        string[] RelativeAssetBundlePaths { get; }
        Task OnLoadAsync(ModContext context);
        Task OnUnloadAsync();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ModEntryOnInitializationLoadAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ModEntryOnCityLoadAttribute : Attribute { }

    public sealed class ModContext
    {
        public string ModId { get; set; }
        public string ModRootPath { get; set; }
        public IModLogger Logger { get; set; }
    }

    public interface IModLogger
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    /// <summary>host: the logger the game hands a mod; it writes like Debug.</summary>
    public sealed class ModLogger : IModLogger
    {
        public void Info(string message) => Debug.Log(message);
        public void Warn(string message) => Debug.LogWarning(message);
        public void Error(string message) => Debug.LogError(message);
    }

    public sealed class GameVersion
    {
        /// <summary>host: the running game's version.</summary>
        public static GameVersion Current;

        public string version;
        public int buildNumber;
        public bool experimental;

        public static GameVersion GetCurrent() => Current;
        public string GetFullVersionString() => version;
    }
}

namespace BigAmbitions.ModsInternal
{
    public enum ModActivationScope { Initialization, City }

    public sealed class DiscoveredModEntry
    {
        public string ModId;
        public string ModDisplayName;
        public string ModFolder;
        public Type EntryType;
    }

    public static class ModDiscoveryRegistry
    {
        public static readonly Dictionary<ModActivationScope, List<DiscoveredModEntry>> Entries =
            new Dictionary<ModActivationScope, List<DiscoveredModEntry>>();
    }

    /// <summary>The Mods Settings page; its button row template spawns every option row.</summary>
    public class ModOptionsViewController : MonoBehaviour
    {
        public GameObject modOptionsButtonPrefab;
    }

    /// <summary>host: the game's button row: a control, one Button, and on it one face text with no key.</summary>
    public sealed class ModOptionsControl : MonoBehaviour, IModOptionsControl
    {
        /// <summary>host: the caption the row shows.</summary>
        public string Caption;

        public void Initialize(ModOption option)
        {
            Caption = LocalizorManager.GetLocalization(option.Label);
            Button button = GetComponentsInChildren<Button>(true).Single();
            // In this stub, onClick takes the option's Action by plain assignment, so a later
            // assignment replaces the earlier one. Unity's Button exposes onClick as a UnityEvent
            // (Button.ButtonClickedEvent), and listeners are added to it with AddListener.
            if (option is ButtonOption plain) button.onClick = plain.OnClick;
            else if (option is ToggleOption toggle) button.onClick = toggle.Flip;
        }

        /// <summary>host: builds the template row.</summary>
        public static GameObject CreateTemplate()
        {
            var row = new GameObject("ModOptionsButtonRow");
            row.AddComponent<ModOptionsControl>();
            var button = new GameObject("Button");
            button.transform.parent = row.transform;
            button.AddComponent<Button>();
            var face = new GameObject("Face");
            face.transform.parent = button.transform;
            face.AddComponent<TextLocalizationComponent>();
            return row;
        }
    }
}

namespace BigAmbitions.Mods
{
    public interface IModOptionsControl
    {
        void Initialize(ModOption option);
    }

    public class ModOption
    {
        public ModOption(string id, string label)
        {
            Label = label;
        }

        public string Label { get; }

        /// <summary>Spawns the row from the page's template, as the game's own options do.</summary>
        public virtual void SpawnUi(Transform parent, string modId)
        {
            var page = parent.GetComponentInParent<BigAmbitions.ModsInternal.ModOptionsViewController>(true);
            GameObject row = UnityEngine.Object.Instantiate(page.modOptionsButtonPrefab, parent);
            row.TryGetComponent(out IModOptionsControl control);
            control.Initialize(this);
        }
    }

    public sealed class ButtonOption : ModOption
    {
        public ButtonOption(string label, Action onClick) : base(null, label) { OnClick = onClick; }
        public Action OnClick { get; }
    }

    public sealed class HeaderOption : ModOption
    {
        public HeaderOption(string label) : base(null, label) { }
    }

    public sealed class SplitterOption : ModOption
    {
        public SplitterOption() : base(null, null) { }
        public override void SpawnUi(Transform parent, string modId) { }
    }

    public sealed class ToggleOption : ModOption
    {
        private readonly Action<bool> _changed;

        public ToggleOption(string id, string label, bool value, Action<bool> changed) : base(id, label)
        {
            Value = value;
            _changed = changed;
        }

        public bool Value { get; private set; }

        public void Flip()
        {
            Value = !Value;
            _changed?.Invoke(Value);
        }
    }

    public sealed class ModOptions
    {
        /// <summary>host: the options in page order.</summary>
        public readonly List<ModOption> Options = new List<ModOption>();

        public ModOptions AddHeader(string key) => AddCustom(new HeaderOption(key));
        public ModOptions AddButton(string label, Action onClick) => AddCustom(new ButtonOption(label, onClick));
        public ModOptions AddToggle(string id, string key, bool value, Action<bool> changed) => AddCustom(new ToggleOption(id, key, value, changed));
        public ModOptions AddSplitter() => AddCustom(new SplitterOption());

        public ModOptions AddCustom(ModOption option)
        {
            Options.Add(option);
            return this;
        }
    }

    public static class OptionsService
    {
        /// <summary>host: the registered options by mod id.</summary>
        public static readonly Dictionary<string, ModOptions> Registered = new Dictionary<string, ModOptions>();

        public static void Register(string modId, ModOptions options) => Registered[modId] = options;
        public static void RemoveModOptions(string modId) => Registered.Remove(modId);
    }
}

namespace Localizor.LanguageChangeEvent
{
    public class TextLocalizationComponent : Component
    {
        public string Key;
    }

    public sealed class LanguageChangeEventDataHolder
    {
        public string Key;
        public Dictionary<string, string> Arguments;

        public static LanguageChangeEventDataHolder Create(string key, Dictionary<string, string> arguments, string prefix, string suffix, string fallback)
            => new LanguageChangeEventDataHolder { Key = key, Arguments = arguments };

        /// <summary>host: the text shown for it.</summary>
        public override string ToString() => LocalizorManager.GetLocalization(Key, Arguments);
    }
}

namespace Localizor
{
    public static class LocalizorManager
    {
        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>();

        public static event Action OnLanguageChanged;

        /// <summary>host: the current language.</summary>
        public static string Language { get; private set; } = "English";

        /// <summary>The loaded text with {name} arguments filled, or the key itself when there is none.</summary>
        public static string GetLocalization(string key, Dictionary<string, string> args = null)
        {
            if (key == null || !Texts.TryGetValue(key, out string text)) return key;
            foreach (KeyValuePair<string, string> arg in args ?? new Dictionary<string, string>())
                text = text.Replace("{" + arg.Key + "}", arg.Value);
            return text;
        }

        /// <summary>host: loads a mod's locale file (one JSON object, key to text).</summary>
        public static void Load(string path)
        {
            foreach (KeyValuePair<string, string> pair in JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)))
                Texts[pair.Key] = pair.Value;
        }

        /// <summary>host: the player changes the language.</summary>
        public static void ChangeLanguage(string language)
        {
            Language = language;
            OnLanguageChanged?.Invoke();
        }
    }
}
