/*
 * Adds a DeepL menu that sends the subclass's current text to DeepL, either to translate it into
 * German or to rephrase it, and writes the result back through the subclass. The subclass supplies
 * the text through GetCurrentTextForDeepl and receives results through
 * SetTextFromDeeplWhenResults. A single tone or style choice is kept in currentChoice.
 * ChoiceHelper encodes it as a "tone:..." or "style:..." string. The choice is loaded from user
 * settings on activation, saved on deactivation and passed to rephrase requests. The text replaced
 * by the latest operation is kept, so a later Undo can restore it.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DeepL;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Model;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Elledex.Module.Controllers
{
    /// <summary>
    /// TObjectType must be an XPO object, and nothing is sent while CurrentObject is null;
    /// subclasses decide which text of the object is read and written.
    /// </summary>
    public abstract class DeepLWriteControllerBase<TObjectType> : BusinessObjectViewController<TObjectType>
        where TObjectType : DevExpress.Xpo.XPBaseObject
    {
        /// <summary>
        /// One action whose item Data strings pick the operation: "op:translate", "op:rephrase", a
        /// tone or style string, or "Undo". The settings group's own Data is null, so choosing it
        /// does nothing.
        /// </summary>
        public SingleChoiceAction DeepLAction;
        public ChoiceActionItem TranslateItem;
        public ChoiceActionItem RephraseItem;

        /// <summary>
        /// Parent of the tone and style items; its children are matched against currentChoice to
        /// place the check image.
        /// </summary>
        private ChoiceActionItem settingsItem;

        /// <summary>
        /// Set from GlobalConfig on activation only when a non-blank key exists; otherwise the
        /// action is switched off and this stays unset.
        /// </summary>
        private string authKey;
        /// <summary>
        /// Holds either a "tone:" or a "style:" string, never both, so a rephrase request carries
        /// at most one of the two options.
        /// </summary>
        private string currentChoice;
        /// <summary>
        /// Holds the text as it was before the latest translate or rephrase. Undo writes it back
        /// and then empties it, so a second Undo has no effect.
        /// </summary>
        private string undoText;

        /// <summary>
        /// Receives either DeepL output or the stored undo text.
        /// </summary>
        protected abstract void SetTextFromDeeplWhenResults(string text);
        /// <summary>
        /// May return null, which is treated as empty text.
        /// </summary>
        protected abstract string GetCurrentTextForDeepl();

        public DeepLWriteControllerBase()
            : base()
        {
            DeepLAction = new SingleChoiceAction(this, this.GetActionID(nameof(DeepLAction)), DevExpress.Persistent.Base.PredefinedCategory.Edit)
            {
                Caption = "DeepL",
                ImageName = "Text",
                ItemType = SingleChoiceActionItemType.ItemIsOperation,
                PaintStyle = DevExpress.ExpressApp.Templates.ActionItemPaintStyle.CaptionAndImage
            };
            DeepLAction.Execute += DeepLAction_Execute;

            // The Data strings here must match the literals compared in DeepLAction_Execute.
            TranslateItem = new ChoiceActionItem("Nach Deutsch übersetzen", "op:translate")
            {
                ImageName = "Action_Translate"
            };

            RephraseItem = new ChoiceActionItem("Umschreiben (aktueller Ton/Stil)", "op:rephrase")
            {
                ImageName = "ViewAltText"
            };

            settingsItem = new ChoiceActionItem("Einstellungen", null)
            {
                ImageName = "Actions_Settings",
                BeginGroup = true
            };

            // Each setting's Data comes from ChoiceHelper. For example, WritingTone.Confident
            // gives "tone:Confident", which the Execute handler recognises by its prefix and Parse
            // turns back into the enum.
            settingsItem.Items.Add(new ChoiceActionItem(
                "Ton: Souverän",
                ChoiceHelper.ToChoiceString(WritingTone.Confident)));

            settingsItem.Items.Add(new ChoiceActionItem(
                "Ton: Standard",
                ChoiceHelper.ToChoiceString(WritingTone.Default)));

            settingsItem.Items.Add(new ChoiceActionItem(
                "Ton: Diplomatisch",
                ChoiceHelper.ToChoiceString(WritingTone.Diplomatic)));

            settingsItem.Items.Add(new ChoiceActionItem(
                "Ton: Enthusiastisch",
                ChoiceHelper.ToChoiceString(WritingTone.Enthusiastic)));

            settingsItem.Items.Add(new ChoiceActionItem(
                "Ton: Freundlich",
                ChoiceHelper.ToChoiceString(WritingTone.Friendly)));

            settingsItem.Items.Add(new ChoiceActionItem(
                "Stil: Akademisch",
                ChoiceHelper.ToChoiceString(WritingStyle.Academic)));

            settingsItem.Items.Add(new ChoiceActionItem(
                "Stil: Geschäftlich",
                ChoiceHelper.ToChoiceString(WritingStyle.Business)));

            settingsItem.Items.Add(new ChoiceActionItem(
                "Stil: Locker",
                ChoiceHelper.ToChoiceString(WritingStyle.Casual)));

            settingsItem.Items.Add(new ChoiceActionItem(
                "Stil: Einfach",
                ChoiceHelper.ToChoiceString(WritingStyle.Simple)));

            // The insertion order is the menu order: rephrase, translate, the settings group, then
            // Undo in its own group.
            DeepLAction.Items.Add(RephraseItem);
            DeepLAction.Items.Add(TranslateItem);
            DeepLAction.Items.Add(settingsItem);
            DeepLAction.Items.Add(new ChoiceActionItem("Rückgängig", "Undo")
            {
                ImageName = "Undo",
                BeginGroup = true
            });
        }

        protected override void OnActivated()
        {
            base.OnActivated();

            try
            {
                // Without a non-blank API key the whole action is switched off under the
                // "NoConfig" key. With a key, the stored choice is restored, or "tone:Default" is
                // used, and the check mark is drawn.
                if (GlobalConfig.Instance != null &&
                    GlobalConfig.Instance.DeeplAPIKey.IsNotEmptyOrWhiteSpace())
                {
                    authKey = GlobalConfig.Instance.DeeplAPIKey;

                    if (Application.GetUserSettings().Common.DeeplUserSettings.IsNotEmptyOrWhiteSpace())
                    {
                        LoadUserSetting();
                    }
                    else
                    {
                        currentChoice = ChoiceHelper.ToChoiceString(WritingTone.Default);
                    }

                    UpdateDeepLMenuIcons();
                }
                else
                {
                    DeepLAction.Active["NoConfig"] = false;
                }
            }
            catch (Exception ex)
            {
                // Failures are handed to Save and activation carries on.
                ex.Save();
            }
        }

        protected override void OnDeactivated()
        {
            // Persists the choice before base deactivation. A null choice is stored as an empty
            // string, which OnActivated treats as no stored setting.
            SaveUserSetting();
            base.OnDeactivated();
        }

        private void LoadUserSetting()
        {
            try
            {
                currentChoice = Application.GetUserSettings().Common.DeeplUserSettings ??
                                ChoiceHelper.ToChoiceString(WritingTone.Default);
            }
            catch (Exception ex)
            {
                ex.Save();
            }
        }

        private void SaveUserSetting()
        {
            try
            {
                Application.GetUserSettings().Common.DeeplUserSettings =
                    currentChoice ?? string.Empty;
            }
            catch (Exception ex)
            {
                ex.Save();
            }
        }

        private void UpdateDeepLMenuIcons()
        {
            try
            {
                // Every settings image is cleared first, so only one item carries the check; a
                // stored choice that matches no item leaves none checked.
                foreach (ChoiceActionItem item in settingsItem.Items)
                {
                    item.ImageName = null;
                }

                var selected = settingsItem.Items
                    .Cast<ChoiceActionItem>()
                    .FirstOrDefault(i => i.Data as string == currentChoice);

                if (selected != null)
                {
                    selected.ImageName = "State_Validation_Valid";
                }
            }
            catch (Exception ex)
            {
                ex.Save();
            }
        }

        private DeepLClient GetClient()
        {
            // A new client is built for every request, with 10-second overall and per-retry
            // connection timeouts and platform info turned off.
            var options = new DeepLClientOptions
            {
                sendPlatformInfo = false,
                OverallConnectionTimeout = TimeSpan.FromSeconds(10),
                PerRetryConnectionTimeout = TimeSpan.FromSeconds(10)
            };

            return new DeepLClient(authKey, options);
        }

        private void DeepLAction_Execute(object sender, SingleChoiceActionExecuteEventArgs e)
        {
            string choice = e.SelectedChoiceActionItem?.Data as string;

            if (string.IsNullOrWhiteSpace(choice) || CurrentObject == null)
                return;

            // SETTINGS
            if (choice.StartsWith("tone:") || choice.StartsWith("style:"))
            {
                // Picking a setting only updates the stored choice and the check mark; no text is
                // sent to DeepL.
                currentChoice = choice;
                UpdateDeepLMenuIcons();
                return;
            }

            // Every operation, Undo included, stops here when the current text is blank, so Undo
            // is only reached while the field holds text.
            string text = GetCurrentTextForDeepl() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(text))
                return;

            if (choice == "op:translate")
            {
                TranslateTextDeepl(text);
            }

            if (choice == "op:rephrase")
            {
                RephraseTextDeepl(text);
            }

            if (choice == "Undo" && undoText.IsNotEmptyOrWhiteSpace())
            {
                SetTextFromDeeplWhenResults(undoText);
                undoText = string.Empty;
            }
        }

        /// <summary>
        /// Called without awaiting from the event handler. The old text is stored for Undo before
        /// the await. The field is written only when DeepL returns something different from the
        /// input, so an unchanged result leaves the field as it is.
        /// </summary>
        private async void RephraseTextDeepl(string text)
        {
            if (text.IsEmptyOrWhiteSpace())
                return;

            undoText = text;

            string translated = await RephraseTextAsync(text);
            if (translated == text)
                return;

            SetTextFromDeeplWhenResults(translated);
        }

        /// <summary>
        /// Follows the same flow as RephraseTextDeepl, but issues a translate request.
        /// </summary>
        private async void TranslateTextDeepl(string text)
        {
            if (text.IsEmptyOrWhiteSpace())
                return;

            undoText = text;

            string translated = await TranslateTextAsync(text);
            if (translated == text)
                return;

            SetTextFromDeeplWhenResults(translated);
        }

        /// <summary>
        /// Sends the text with no source language and German as the target. On failure the
        /// exception goes to ShowAndThrowUserFriendlyException. The closing return yields the input
        /// unchanged, which the callers treat as no result.
        /// </summary>
        public async Task<string> TranslateTextAsync(string inputText)
        {
            try
            {
                var translator = GetClient();

                var result = await translator.TranslateTextAsync(
                    inputText,
                    sourceLanguageCode: null,
                    targetLanguageCode: "de");

                return result.Text;
            }
            catch (Exception ex)
            {
                ex.ShowAndThrowUserFriendlyException();
            }

            return inputText;
        }

        /// <summary>
        /// Rephrases into German using the stored choice. For example, "style:Business" parses to
        /// Type "style" with Value WritingStyle.Business, so options.WritingStyle becomes
        /// "Business". A null or unparsable choice sends neither tone nor style.
        /// </summary>
        public async Task<string> RephraseTextAsync(string inputText)
        {
            try
            {
                var translator = GetClient();

                var parsed = ChoiceHelper.Parse(currentChoice);

                var options = new TextRephraseOptions();

                if (parsed?.Type == "tone")
                {
                    options.WritingTone = parsed.Value.ToString();
                }
                else if (parsed?.Type == "style")
                {
                    options.WritingStyle = parsed.Value.ToString();
                }

                var result = await translator.RephraseTextAsync(
                    inputText,
                    "de",
                    options);

                return result.Text;
            }
            catch (Exception ex)
            {
                ex.ShowAndThrowUserFriendlyException();
            }

            return inputText;
        }

        /// <summary>
        /// Encodes a choice as a prefix plus an enum name and decodes it back.
        /// </summary>
        protected static class ChoiceHelper
        {
            public static string ToChoiceString(WritingTone tone)
            {
                return $"tone:{tone}";
            }

            public static string ToChoiceString(WritingStyle style)
            {
                return $"style:{style}";
            }

            /// <summary>
            /// Returns null for blank input, an unknown prefix, or a name Enum.TryParse rejects.
            /// For example, "tone:Friendly" gives Type "tone", Value WritingTone.Friendly and
            /// Caption "Ton: Friendly".
            /// </summary>
            public static ChoiceResult Parse(string value)
            {
                if (string.IsNullOrWhiteSpace(value))
                    return null;

                if (value.StartsWith("tone:"))
                {
                    if (Enum.TryParse(
                        value.Substring("tone:".Length),
                        out WritingTone tone))
                    {
                        return new ChoiceResult
                        {
                            Type = "tone",
                            Value = tone,
                            Caption = $"Ton: {tone}"
                        };
                    }
                }
                else if (value.StartsWith("style:"))
                {
                    if (Enum.TryParse(
                        value.Substring("style:".Length),
                        out WritingStyle style))
                    {
                        return new ChoiceResult
                        {
                            Type = "style",
                            Value = style,
                            Caption = $"Stil: {style}"
                        };
                    }
                }

                return null;
            }

            /// <summary>
            /// Type is "tone" or "style" and tells which enum Value holds.
            /// </summary>
            public class ChoiceResult
            {
                public string Type { get; set; }
                public Enum Value { get; set; }
                public string Caption { get; set; }
            }
        }
    }
}
