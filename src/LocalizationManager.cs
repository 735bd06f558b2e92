/*
 * Loads a StreamingAssets JSON file that maps language codes to objects of key/text pairs, picks a
 * language, and refreshes registered ILocalizable components. Awake keeps the first instance alive
 * across scenes and starts the load; until it finishes, lookups return their keys unchanged.
 * SetLanguage stores the choice in PlayerPrefs and calls UpdateText on each live, active
 * registered component.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;


public class LocalizationManager : MonoBehaviour
{
	public static LocalizationManager Instance;
	private Dictionary<string, JObject> _localizedText;
	private string _currentLanguage;

	private void Awake()
	{
		if (!Instance)
		{
			Instance = this;
			DontDestroyOnLoad(gameObject);
			StartCoroutine(LoadLocalizedText("localization.json"));
		}
		else
		{
			Destroy(gameObject);
		}
	}

	private IEnumerator LoadLocalizedText(string fileName)
	{
		string filePath = Path.Combine(Application.streamingAssetsPath, fileName);
		string dataAsJson = "";

		// On WebGL and Android the StreamingAssets path is a URL or lies inside the package, so
		// File APIs can't read it and a web request is used.
		if (Application.platform == RuntimePlatform.WebGLPlayer || Application.platform == RuntimePlatform.Android)
		{
			using (UnityWebRequest www = UnityWebRequest.Get(filePath))
			{
				yield return www.SendWebRequest();
				if (www.result != UnityWebRequest.Result.Success)
				{
					Debug.LogError("Cannot find file! Error: " + www.error);
				}
				else
				{
					dataAsJson = www.downloadHandler.text;
				}
			}
		}
		else
		{
			if (File.Exists(filePath))
			{
				dataAsJson = File.ReadAllText(filePath);
			}
			else
			{
				Debug.LogError("Cannot find file!");
			}
		}

		// If the file is missing or unreadable, the dictionary stays null, no language is set, and
		// GetLocalizedValue keeps returning keys.
		if (!string.IsNullOrEmpty(dataAsJson))
		{
			_localizedText = JsonConvert.DeserializeObject<Dictionary<string, JObject>>(dataAsJson);

			string savedLang = null;
			if (PlayerPrefs.HasKey("LanguagePreference"))
			{
				savedLang = PlayerPrefs.GetString("LanguagePreference");
			}

			// A saved code is used only if the file still contains it. For example, a saved "de"
			// with no "de" block falls through to the system language, then to "en".
			if (!string.IsNullOrEmpty(savedLang) && _localizedText.ContainsKey(savedLang))
			{
				SetLanguage(savedLang);
			}
			else
			{
				SystemLanguage sysLang = Application.systemLanguage;
				string mapped = SystemLanguageToCode(sysLang);

				if (!string.IsNullOrEmpty(mapped) && _localizedText.ContainsKey(mapped))
				{
					SetLanguage(mapped);
				}
				else
				{
					SetLanguage("en");
				}
			}
		}
	}

	private string SystemLanguageToCode(SystemLanguage lang)
	{
		switch (lang)
		{
			case SystemLanguage.English:    return "en";
			case SystemLanguage.Russian:    return "ru";
			case SystemLanguage.German:     return "de";
			case SystemLanguage.Latvian:    return "lv";
			case SystemLanguage.Ukrainian:  return "ua";
			case SystemLanguage.Spanish:    return "es";
			// Unlisted system languages map to null and therefore fall back to "en".
			default: return null;
		}
	}
	
	private List<ILocalizable> _localizedComponents = new List<ILocalizable>();
	
	public void RegisterLocalizedComponent(ILocalizable localizable)
	{
		if (localizable == null) return;
		// Duplicates are ignored, so each component is refreshed once per language change.
		if (!_localizedComponents.Contains(localizable))
		{
			_localizedComponents.Add(localizable);
		}
	}

	public void UnregisterLocalizedComponent(ILocalizable localizable)
	{
		if (localizable == null) return;
		_localizedComponents.Remove(localizable);
	}
	
	public void SetLanguage(string language)
	{
		if (_localizedText != null && _localizedText.ContainsKey(language))
		{
			_currentLanguage = language;

			PlayerPrefs.SetString("LanguagePreference", language);
			PlayerPrefs.Save();

			UpdateAllLocalizedTexts();
		}
		else
		{
			Debug.LogError("Language not found: " + language);
		}
	}
	
	public string GetLanguageKey()
	{
		return _currentLanguage;
	}

	// The text of a key in the current language; the key itself when there is none
	// (server messages and plain sentences are passed in as keys too).
	public string GetLocalizedValue(string key)
	{
		// _currentLanguage is set only by SetLanguage after a key check, so the indexer finds its
		// block.
		if (_localizedText != null && _currentLanguage != null && key != null
		    && _localizedText[_currentLanguage].TryGetValue(key, out JToken value))
		{
			return value.ToString();
		}

		return key;
	}
	
	private void UpdateAllLocalizedTexts()
	{
		// Walks backwards so RemoveAt doesn't shift unvisited entries. The Unity null check drops
		// destroyed objects and non-MonoBehaviour implementers.
		for (int i = _localizedComponents.Count - 1; i >= 0; i--)
		{
			var component = _localizedComponents[i];
			if (component == null)
			{
				_localizedComponents.RemoveAt(i);
				continue;
			}
			
			var mb = component as MonoBehaviour;
			if (mb == null || !mb)
			{
				_localizedComponents.RemoveAt(i);
				continue;
			}

			if (mb.isActiveAndEnabled)
			{
				component.UpdateText();
			}
		}
	}
}
