// Stand-in for the DevExpress spell checker (DevExpress.XtraSpellChecker, .Native): only the members Elledex calls.
// Words are checked against the loaded word lists (Hunspell dictionaries through WeCantSpell.Hunspell); misspelled words
// are reported, nothing is underlined.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using DevExpress.Utils;

namespace DevExpress.XtraSpellChecker
{
    public enum SpellCheckMode { OnDemand, AsYouType }

    public partial class OptionsSpelling
    {
        public DefaultBoolean IgnoreMixedCaseWords { get; set; } = DefaultBoolean.Default;
        public DefaultBoolean IgnoreRepeatedWords { get; set; } = DefaultBoolean.Default;
        public DefaultBoolean IgnoreUpperCaseWords { get; set; } = DefaultBoolean.Default;
        public DefaultBoolean IgnoreWordsWithNumbers { get; set; } = DefaultBoolean.Default;
        public DefaultBoolean IgnoreUri { get; set; } = DefaultBoolean.Default;
        public DefaultBoolean IgnoreEmails { get; set; } = DefaultBoolean.Default;
    }

    public partial class CheckAsYouTypeOptions
    {
        public bool ShowSpellCheckForm { get; set; } = true;
    }

    /// <summary>A word list used by the spell checker.</summary>
    public abstract partial class SpellCheckerDictionaryBase
    {
        public CultureInfo Culture { get; set; } = CultureInfo.CurrentCulture;
        public bool CaseSensitive { get; set; }
        public bool Loaded { get; protected set; }

        protected HashSet<string> Words { get; private set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        protected void ResetWords() => Words = new HashSet<string>(CaseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);

        public virtual bool Contains(string word) => Words.Contains(word);

        public virtual int WordCount => Words.Count;

        public virtual void Load() { Loaded = true; }
    }

    /// <summary>A Hunspell dictionary: the .dic word list with the affix rules of the .aff file (GrammarPath).</summary>
    public partial class HunspellDictionary : SpellCheckerDictionaryBase
    {
        private WeCantSpell.Hunspell.WordList wordList;

        public string DictionaryPath { get; set; }
        public string GrammarPath { get; set; }

        public override bool Contains(string word) => wordList != null && wordList.Check(word);

        public override int WordCount => wordList?.RootCount ?? 0;

        public override void Load()
        {
            wordList = null;
            if (!string.IsNullOrEmpty(DictionaryPath) && File.Exists(DictionaryPath))
                wordList = WeCantSpell.Hunspell.WordList.CreateFromFiles(DictionaryPath, GrammarPath);
            base.Load();
        }
    }

    /// <summary>The user's own word list.</summary>
    public partial class SpellCheckerCustomDictionary : SpellCheckerDictionaryBase
    {
        /// <summary>
        /// DictionaryPath is never read in this stub, so the custom dictionary starts empty and
        /// added words are not saved to a file, unlike DevExpress, which loads and saves that file.
        /// </summary>
        public string DictionaryPath { get; set; }

        public void AddWord(string word)
        {
            if (!string.IsNullOrWhiteSpace(word)) Words.Add(word.Trim());
        }

        public void AddWords(IEnumerable<string> words)
        {
            foreach (var w in words) AddWord(w);
        }


        public void Clear() => ResetWords();
    }

    public partial class DictionaryCollection : Collection<SpellCheckerDictionaryBase> { }

    public partial class WordAddedEventArgs : EventArgs
    {
        public WordAddedEventArgs(string word) { Word = word; }

        public string Word { get; }
    }

    public delegate void WordAddedEventHandler(object sender, WordAddedEventArgs e);

    public partial class SpellingErrorEventArgs : EventArgs
    {
        public SpellingErrorEventArgs(Control control, string word, int start)
        {
            Control = control;
            Word = word;
            Start = start;
        }

        public Control Control { get; }
        public string Word { get; }
        public int Start { get; }
    }

    /// <summary>Checks the words of text controls against its dictionaries.</summary>
    public partial class SpellChecker : Component
    {
        private static readonly Regex WordPattern = new Regex(@"\b\p{L}[\p{L}'-]*\b", RegexOptions.Compiled);
        private readonly HashSet<Control> menuControls = new HashSet<Control>();

        public SpellCheckMode SpellCheckMode { get; set; }
        public CultureInfo Culture { get; set; } = CultureInfo.CurrentCulture;
        public bool LoadOnDemand { get; set; }
        public OptionsSpelling OptionsSpelling { get; } = new OptionsSpelling();
        public CheckAsYouTypeOptions CheckAsYouTypeOptions { get; } = new CheckAsYouTypeOptions();
        public DictionaryCollection Dictionaries { get; } = new DictionaryCollection();

        public event WordAddedEventHandler WordAdded;
        public event EventHandler<SpellingErrorEventArgs> SpellingErrorFound;

        public void SetShowSpellCheckMenu(Control control, bool show)
        {
            // This stub only records the control; no spelling menu is ever shown, and
            // SpellCheckMode.AsYouType underlines nothing.
            if (show) menuControls.Add(control);
            else menuControls.Remove(control);
        }


        public bool IsCorrect(string word)
        {
            if (string.IsNullOrEmpty(word)) return true;
            // Of all the OptionsSpelling settings, only IgnoreMixedCaseWords is read in this stub,
            // with Default counting as ignore; the others have no effect, unlike DevExpress, which
            // honours each of them.
            if (OptionsSpelling.IgnoreMixedCaseWords != DefaultBoolean.False && word.Skip(1).Any(char.IsUpper)) return true;
            var loaded = Dictionaries.Where(d => d.Loaded || LoadOnDemand).ToList();
            foreach (var d in loaded.Where(d => !d.Loaded)) d.Load();
            if (loaded.Count == 0 || loaded.All(d => d.WordCount == 0)) return true;
            return loaded.Any(d => d.Contains(word) || d.Contains(word.ToLower(Culture)));
        }

        /// <summary>Returns the misspelled words of a text.</summary>
        public IEnumerable<string> GetMisspelledWords(string text) =>
            WordPattern.Matches(text ?? string.Empty).Cast<Match>().Select(m => m.Value).Where(w => !IsCorrect(w));

        /// <summary>Checks the text of a control and raises SpellingErrorFound for each misspelled word.</summary>
        public void Check(Control control)
        {
            // This stub only raises SpellingErrorFound for each word and never opens a spelling
            // dialog, even when ShowSpellCheckForm is true, unlike DevExpress, which shows its
            // spelling form.
            if (control == null) return;
            string text = control.Text ?? string.Empty;
            foreach (Match m in WordPattern.Matches(text))
            {
                if (!IsCorrect(m.Value)) SpellingErrorFound?.Invoke(this, new SpellingErrorEventArgs(control, m.Value, m.Index));
            }
        }

        /// <summary>Adds a word to the first custom dictionary and raises WordAdded.</summary>
        public void AddWord(string word)
        {
            Dictionaries.OfType<SpellCheckerCustomDictionary>().FirstOrDefault()?.AddWord(word);
            WordAdded?.Invoke(this, new WordAddedEventArgs(word));
        }
    }
}

namespace DevExpress.XtraSpellChecker.Native
{
    /// <summary>Gives the spell checker access to the text of a simple text editor.</summary>
    public partial class SimpleTextEditTextController
    {
        public SimpleTextEditTextController(Control control) { Control = control; }

        public Control Control { get; }
        public string Text => Control?.Text;
    }

    /// <summary>Which text controller class handles which control class.</summary>
    public partial class SpellCheckTextControllersManager
    {
        private readonly Dictionary<Type, Type> registrations = new Dictionary<Type, Type>();

        public static SpellCheckTextControllersManager Default { get; } = new SpellCheckTextControllersManager();

        public bool IsClassRegistered(Type controlType) => registrations.ContainsKey(controlType);

        public void RegisterClass(Type controlType, Type textControllerType) => registrations[controlType] = textControllerType;

    }
}
