// Stand-in for the game's events, save, dialogs and Help window (not the game): a window is a list of what it would show.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Localizor;
using Localizor.LanguageChangeEvent;
using UnityEngine;
using UnityEngine.UI.Extensions.HelpSystem;

public static class GlobalEvents
{
    public static Action onNewDay;
    public static Action onNewHour;
    public static Action<Address> onBuildingRegistrationChange;
    public static Action<bool> onScreenshotModeToggled;
    public static Action<bool> onFullMenuToggle;
    public static Action<bool> onCityMapToggle;

    private static readonly List<Action> GameLoadedLate = new List<Action>();

    /// <summary>The callback runs once, when the game has loaded, then is forgotten.</summary>
    public static void RegisterOnGameLoadedLateCallback(Action callback) => GameLoadedLate.Add(callback);

    /// <summary>host: the game has loaded.</summary>
    public static void RaiseGameLoadedLate()
    {
        List<Action> callbacks = GameLoadedLate.ToList();
        GameLoadedLate.Clear();
        foreach (Action callback in callbacks) callback();
    }
}

public struct Address
{
    public string streetName;
    public int streetNumber;

    public override string ToString() => streetNumber + " " + streetName;
}

public sealed class BuildingRegistration
{
    public Address Address;
    public string businessTypeName;
    public string BusinessName;
    public bool RentedByPlayer;
    public bool BuildingOwnedByPlayer;
    public string businessOwnerRivalId;
    public string Neighborhood;
    public int creationDay;
}

public sealed class GameInstance
{
    public List<BuildingRegistration> BuildingRegistrations = new List<BuildingRegistration>();
    public int Day;
    public int Hour;
    public float Minute;
    public string characterId;
    public string SaveGameName;
    public string seed;
    public Dictionary<string, string> modData = new Dictionary<string, string>();
    public int buildNumberAtStart;
    public int buildNumberAtLastSave;
}

public static class SaveGameManager
{
    /// <summary>The loaded game, null at the menu.</summary>
    public static GameInstance Current;
}

/// <summary>A behaviour with one live instance, set when it is created and cleared when destroyed.</summary>
public class InstanceBehavior<T> : MonoBehaviour where T : InstanceBehavior<T>
{
    public static T Instance { get; private set; }

    protected internal override void Awake() => Instance = (T)this;

    protected internal override void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}

/// <summary>The game's Help window.</summary>
public class HelpSystem : InstanceBehavior<HelpSystem>
{
    /// <summary>host: the game's own help groups.</summary>
    public static readonly List<HelpStructureGroupEntry> GameGroups = new List<HelpStructureGroupEntry>();

    private List<HelpStructureGroupEntry> _categories = new List<HelpStructureGroupEntry>();
    private bool _isInitialized;

    /// <summary>host: the sidebar as shown, one line per category and page title.</summary>
    public List<string> Sidebar { get; } = new List<string>();

    /// <summary>host: whether the window is open, and the open page's slug, title and text.</summary>
    public bool IsOpen { get; private set; }
    public string OpenSlug { get; private set; }
    public string OpenPage { get; private set; }

    protected internal override void Awake()
    {
        base.Awake();
        LocalizorManager.OnLanguageChanged += OnLanguageChanged;
    }

    protected internal override void OnDestroy()
    {
        LocalizorManager.OnLanguageChanged -= OnLanguageChanged;
        base.OnDestroy();
    }

    private void OnLanguageChanged()
    {
        if (_isInitialized) ReloadHelpStructure();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ReloadHelpStructure()
    {
        _categories = GameGroups.Select(g => new HelpStructureGroupEntry
        {
            CategoryLocalizorKey = g.CategoryLocalizorKey,
            Pages = g.Pages.ToList(),
        }).ToList();
        _isInitialized = true;
        LoadCategories();
    }

    private void LoadCategories()
    {
        Sidebar.Clear();
        foreach (HelpStructureGroupEntry group in _categories)
        {
            Sidebar.Add(LocalizorManager.GetLocalization(group.CategoryLocalizorKey));
            foreach (HelpStructurePageEntry page in group.Pages)
                Sidebar.Add("  " + LocalizorManager.GetLocalization(page.PageLocalizorKeyPrefix + "_title"));
        }
    }

    /// <summary>Opens (or closes) the window at the page with this slug.</summary>
    public void Toggle(bool open, string slug)
    {
        if (!_isInitialized) ReloadHelpStructure();
        IsOpen = open;
        // A page is found by its slug, listed in the sidebar or not.
        string prefix = _categories.SelectMany(c => c.Pages).FirstOrDefault(p => p.Slug == slug)?.PageLocalizorKeyPrefix ?? slug;
        OpenSlug = open ? slug : null;
        OpenPage = open ? LocalizorManager.GetLocalization(prefix + "_title") + ": " + LocalizorManager.GetLocalization(prefix + "_text") : null;
    }
}

namespace UnityEngine.UI.Extensions.HelpSystem
{
    public sealed class HelpStructureGroupEntry
    {
        public string CategoryLocalizorKey;
        public List<HelpStructurePageEntry> Pages = new List<HelpStructurePageEntry>();
    }

    public sealed class HelpStructurePageEntry
    {
        public string Slug;
        public string PageLocalizorKeyPrefix;
    }
}

namespace UI.Notification
{
    public enum NotificationType { Info, Success, Warning, Error, Neutral }

    public static class Notifications
    {
        /// <summary>Null until the in-game UI is up; gets the type, id, localized text and click action.</summary>
        public static Action<NotificationType, string, string, Action> onShow;

        public static void Show(NotificationType type, string key, Dictionary<string, string> args, float seconds, string id,
            Action onClick, bool playSound, bool stack = false)
        {
            onShow?.Invoke(type, id, LocalizorManager.GetLocalization(key, args), onClick);
        }
    }
}

namespace UI
{
    /// <summary>The game's confirm dialog.</summary>
    public static class HudConfirm
    {
        /// <summary>Null until the in-game UI is up; gets the title, body and the two button texts.</summary>
        public static Action<string, string, string, string> onShow;
        public static bool isOpen;

        private static Action _ok;
        private static Action _cancel;

        public static void Show(LanguageChangeEventDataHolder title, LanguageChangeEventDataHolder body, Action ok, Action cancel,
            string okKey, string cancelKey, bool closeOnOk, bool closeOnCancel)
        {
            if (onShow == null || isOpen) return;
            isOpen = true;
            _ok = ok;
            _cancel = cancel;
            onShow(title.ToString(), body.ToString(), LocalizorManager.GetLocalization(okKey), LocalizorManager.GetLocalization(cancelKey));
        }

        /// <summary>host: the player answers the open dialog.</summary>
        public static void Answer(bool ok)
        {
            if (!isOpen) return;
            isOpen = false;
            (ok ? _ok : _cancel)?.Invoke();
        }
    }

    public static class CityMap { public static bool IsOpen; }
}

namespace UI.InteriorDesigner { public static class InteriorDesignerUI { public static bool IsOpen; } }
namespace UI.Smartphone { public static class FullMenu { public static bool IsOpen; } }
namespace UI.MiniMenu { public static class MiniMenu { public static bool IsOpen; } }
namespace BlueprintsUI { public static class BlueprintsPanel { public static bool IsOpen; } }
namespace BigAmbitions.PlacementSystem { public static class PlacementSystem { public static bool IsInPlacementMode; } }

namespace Player.HUD.ItemInfoOverlays
{
    public class OverlayManager : InstanceBehavior<OverlayManager>
    {
        public static bool IsBlueprintMode;
    }
}
