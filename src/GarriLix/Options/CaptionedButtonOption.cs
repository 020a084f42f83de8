using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BigAmbitions.Mods;
using BigAmbitions.ModsInternal;
using Localizor.LanguageChangeEvent;
using UnityEngine;
using UnityEngine.UI;

namespace GarriLix.Options
{
    /// <summary>
    /// A Mods Settings option made of a caption and a labelled button. It copies the game's button template from the
    /// settings page, initializes the copy as a plain button option and writes the button key onto the button face.
    /// When the template field is missing, the game's own AddButton is used instead.
    /// </summary>
    internal sealed class CaptionedButtonOption : ModOption
    {
        /// <summary>
        /// Name of the GameObject field on ModOptionsViewController that holds the game's button template.
        /// </summary>
        public const string TemplateFieldName = "modOptionsButtonPrefab";

        /// <summary>Optional diagnostic channel: one call per reason, never per frame.</summary>
        internal static Action<string> Log;

        /// <summary>
        /// Three-state cache for the template probe: Unknown until IsAvailable first runs, then Yes
        /// or No for the rest of the process, so reflection runs at most once.
        /// </summary>
        private const int Unknown = 0;
        private const int Yes = 1;
        private const int No = 2;

        private static int _availability = Unknown;
        private static FieldInfo _templateField;
        /// <summary>
        /// Keys are "reason|label", so each reason is logged at most once per button caption;
        /// ordinal comparison means keys match only on exact characters.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// When set, Spawn calls it in place of FindTemplate; only the internal constructor can
        /// supply it.
        /// </summary>
        private readonly Func<Transform, GameObject> _templateOverride;

        public string ButtonKey { get; }

        public Action OnClick { get; }

        public CaptionedButtonOption(string captionKey, string buttonKey, Action onClick)
            : this(captionKey, buttonKey, onClick, null)
        {
        }

        /// <param name="templateOverride">Replaces every reflection probe of the game's template when supplied.</param>
        internal CaptionedButtonOption(string captionKey, string buttonKey, Action onClick,
            Func<Transform, GameObject> templateOverride) : base(null, captionKey)
        {
            ButtonKey = buttonKey;
            OnClick = onClick;
            _templateOverride = templateOverride;
        }

        /// <summary>
        /// Adds one captioned button. When the game's template field cannot be found, the substitute is the game's
        /// AddButton.
        /// </summary>
        public static ModOptions AddTo(ModOptions options, string captionKey, string buttonKey, Action onClick)
        {
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }
            // Fallback path: buttonKey is not used here, only the caption and the click action
            // reach the game's plain button.
            if (!IsAvailable)
            {
                return options.AddButton(captionKey, onClick);
            }
            return options.AddCustom(new CaptionedButtonOption(captionKey, buttonKey, onClick));
        }

        /// <summary>
        /// True when the game's view controller holds the button template field. Probed once.
        /// </summary>
        public static bool IsAvailable
        {
            get
            {
                if (_availability == Unknown)
                {
                    FieldInfo field = null;
                    // The probe swallows any exception from the lookup, so a missing or re-typed
                    // field ends as No instead of throwing out of this getter.
                    bool ok = ProbeTemplateField(() => field = LookupTemplateField());
                    // Only a field that passed the probe is kept; FindTemplate reads
                    // _templateField only after IsAvailable is true.
                    _templateField = ok ? field : null;
                    _availability = ok ? Yes : No;
                    if (!ok)
                    {
                        Report("availability", "*", "the game's button template field was not found; buttons use the game's plain button", null);
                    }
                }
                return _availability == Yes;
            }
        }

        /// <summary>True when the supplied resolver produces a non-static GameObject field. Never throws.</summary>
        internal static bool ProbeTemplateField(Func<FieldInfo> lookup)
        {
            try
            {
                FieldInfo field = lookup == null ? null : lookup();
                // Must be an instance field of exactly GameObject, because FindTemplate reads it
                // from a view controller instance and casts the value to GameObject.
                return field != null && !field.IsStatic && field.FieldType == typeof(GameObject);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Kept out of line so a failure resolving the game type is raised when this method is
        /// called, inside the probe's try, rather than when its caller is compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static FieldInfo LookupTemplateField()
        {
            return typeof(ModOptionsViewController).GetField(
                TemplateFieldName,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        }

        /// <summary>
        /// Builds the row under the given parent; failures are reported once and never thrown into the game.
        /// </summary>
        public override void SpawnUi(Transform parent, string modId)
        {
            try
            {
                Spawn(parent);
            }
            catch (Exception e)
            {
                Report("spawn", Label, "the button could not be built and is not shown", e);
            }
        }

        /// <summary>
        /// Kept out of line for the same reason: anything thrown while this method is resolved
        /// lands in SpawnUi's catch.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Spawn(Transform parent)
        {
            GameObject template;
            try
            {
                // Either source may throw or return null; both outcomes are reported and no row is
                // built.
                template = _templateOverride != null ? _templateOverride(parent) : FindTemplate(parent);
            }
            catch (Exception e)
            {
                Report("template", Label, "the game's button template could not be read; the button is not shown", e);
                return;
            }
            if (template == null)
            {
                Report("template", Label, "the game's button template was not found under the Mods Settings page; the button is not shown", null);
                return;
            }

            GameObject row = null;
            try
            {
                // The copy is parented at once, so every later failure in this block must Discard
                // it.
                row = UnityEngine.Object.Instantiate(template, parent);
                IModOptionsControl control;
                if (!row.TryGetComponent<IModOptionsControl>(out control))
                {
                    throw new InvalidOperationException("the template has no IModOptionsControl");
                }
                // The row is initialized as a plain button carrying the caption; the button face
                // text is set separately by FillFace.
                control.Initialize(new ButtonOption(Label, OnClick));
            }
            catch (Exception e)
            {
                // row is still null if Instantiate itself threw; Discard ignores null.
                Discard(row);
                Report("build", Label, "the game's control could not build the row; the button is not shown", e);
                return;
            }

            // A labelling failure keeps the row, which already works as a button; only its face
            // text is left as the game built it.
            try
            {
                string fault = FillFace(row, ButtonKey);
                if (fault != null)
                {
                    Report("face", Label, fault + "; the game's native button is shown unchanged", null);
                }
            }
            catch (Exception e)
            {
                Report("face", Label, "the button face could not be labelled; the game's native button is shown unchanged", e);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static GameObject FindTemplate(Transform parent)
        {
            // IsAvailable also fills _templateField, so it must be checked before the GetValue
            // below.
            if (parent == null || !IsAvailable)
            {
                return null;
            }
            // Passing true finds the controller even when its GameObject is inactive.
            ModOptionsViewController viewController = parent.GetComponentInParent<ModOptionsViewController>(true);
            // The "as" cast yields null for any non-GameObject value, which Spawn then reports as
            // template not found.
            return viewController == null ? null : _templateField.GetValue(viewController) as GameObject;
        }

        /// <summary>
        /// Writes the button key onto the row's single button face.
        /// </summary>
        /// <returns>null when the button face holds exactly our key; otherwise the reason.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string FillFace(GameObject row, string buttonKey)
        {
            if (row == null)
            {
                return "no row";
            }
            if (string.IsNullOrEmpty(buttonKey))
            {
                return "no button key was given";
            }
            // Refuse an ambiguous row rather than labelling whichever component happens to come first.
            Button[] buttons = row.GetComponentsInChildren<Button>(true);
            if (buttons.Length != 1)
            {
                // Example: a template with no Button gives "the row has 0 buttons, expected 1".
                return "the row has " + buttons.Length + " buttons, expected 1";
            }
            TextLocalizationComponent[] texts = buttons[0].GetComponentsInChildren<TextLocalizationComponent>(true);
            if (texts.Length != 1)
            {
                return "the button holds " + texts.Length + " localized texts, expected 1";
            }
            TextLocalizationComponent face = texts[0];
            // A key already there is left alone so the option never overwrites the game's own label.
            if (!string.IsNullOrEmpty(face.Key))
            {
                return "the game already labels the button face ('" + face.Key + "')";
            }
            face.Key = buttonKey;
            return null;
        }

        /// <summary>
        /// A built-but-unusable copy is destroyed so no unlabelled button is left under the Mods Settings parent.
        /// </summary>
        private static void Discard(GameObject row)
        {
            if (row == null)
            {
                return;
            }
            try
            {
                // Destroy takes effect later in the frame, so the row is hidden first and never
                // shows in the meantime.
                row.SetActive(false);
                UnityEngine.Object.Destroy(row);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>One line per reason, ever: SpawnUi runs per menu rebuild and never throws into the game.</summary>
        private static void Report(string reason, string label, string message, Exception e)
        {
            try
            {
                // HashSet.Add returns false for a key already seen, so repeated menu rebuilds stay
                // silent.
                if (!Reported.Add(reason + "|" + label))
                {
                    return;
                }
                string formatted = "[GarriLix.Options] button '" + label + "': " + message
                    + (e == null ? "" : " (" + e.GetType().Name + ": " + e.Message + ")");
                // Read into a local so the null check and the call see the same delegate.
                Action<string> log = Log;
                if (log != null)
                {
                    log(formatted);
                }
                else
                {
                    // With no Log handler, the message goes to Unity's warning log.
                    Debug.LogWarning(formatted);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
