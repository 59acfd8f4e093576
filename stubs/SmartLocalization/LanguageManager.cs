// Stand-in for the Smart Localization library: one "Key=Value" file per language in Resources/Localization/<code>.txt; keys a language lacks come from en-GB, unknown keys give "".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace SmartLocalization
{
    public class SmartCultureInfo
    {
        public string languageCode;

        public SmartCultureInfo(string languageCode)
        {
            this.languageCode = languageCode;
        }

        public override string ToString()
        {
            return languageCode;
        }
    }

    public class LanguageManager : MonoBehaviour
    {
        const string DefaultLanguage = "en-GB";
        public delegate void ChangeLanguageEventHandler(LanguageManager thisLanguageManager);
        public ChangeLanguageEventHandler OnChangeLanguage;

        static LanguageManager instance;
        static readonly string folder = Path.Combine(AppContext.BaseDirectory, "Resources", "Localization");
        Dictionary<string, string> defaults;
        Dictionary<string, string> texts;

        public static LanguageManager Instance
        {
            get
            {
                if (instance == null)
                {
                    GameObject go = new GameObject("LanguageManager");
                    DontDestroyOnLoad(go);
                    instance = go.AddComponent<LanguageManager>();
                    instance.defaults = Load(DefaultLanguage);
                    instance.texts = instance.defaults;
                    instance.CurrentlyLoadedCulture = new SmartCultureInfo(DefaultLanguage);
                }
                return instance;
            }
        }

        public static bool HasInstance
        {
            get { return instance != null; }
        }

        public SmartCultureInfo CurrentlyLoadedCulture { get; private set; }

        static Dictionary<string, string> Load(string languageCode)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            string path = Path.Combine(folder, languageCode + ".txt");
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    int split = line.IndexOf('=');
                    if (split > 0)
                    {
                        result[line.Substring(0, split)] = line.Substring(split + 1).Replace("\\n", "\n");
                    }
                }
            }
            return result;
        }

        public string GetTextValue(string key)
        {
            string value;
            if (key != null && (texts.TryGetValue(key, out value) || defaults.TryGetValue(key, out value)))
            {
                return value;
            }
            Debug.LogWarning("LanguageManager: no text for key " + key);
            return string.Empty;
        }

        public bool IsLanguageSupported(string languageCode)
        {
            return !string.IsNullOrEmpty(languageCode) && File.Exists(Path.Combine(folder, languageCode + ".txt"));
        }

        public bool IsLanguageSupported(SmartCultureInfo cultureInfo)
        {
            return cultureInfo != null && IsLanguageSupported(cultureInfo.languageCode);
        }

        public SmartCultureInfo GetSupportedSystemLanguage()
        {
            string code = CultureInfo.CurrentUICulture.Name;
            return IsLanguageSupported(code) ? new SmartCultureInfo(code) : null;
        }

        public void ChangeLanguage(string languageCode)
        {
            if (!IsLanguageSupported(languageCode))
            {
                Debug.LogError("LanguageManager: language " + languageCode + " is not supported");
                return;
            }
            texts = Load(languageCode);
            CurrentlyLoadedCulture = new SmartCultureInfo(languageCode);
            OnChangeLanguage?.Invoke(this);
        }
    }
}

namespace SmartLocalization.Settings { }
