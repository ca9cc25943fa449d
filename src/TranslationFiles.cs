/*
 * Builds the tool's English and Russian UI text tables, registers them with Jotunn's localization
 * manager, and looks text up by key. Load starts from the embedded tables and writes a JSON copy
 * of each one under the BepInEx config folder when none exists yet. It then overlays whatever that
 * file contains and registers the merged table. Text reads through the game's Localization once it
 * exists and otherwise falls back to the embedded English table.
 */
using BepInEx;
using Jotunn.Managers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace WispShovel.Valheim;

internal static class TranslationFiles {
    /// <summary>
    /// Holds the complete key set. Keys are stored without the "$" prefix, which Text adds when it
    /// localizes.
    /// </summary>
    private static readonly Dictionary<string, string> English = new(){
        {"item_wispshovel", "Wisp Shovel"},
        {"item_wispshovel_description", "A shovel that reshapes the land and clears Mistlands fog."},
        {"wispshovel_dig", "Dig"},
        {"wispshovel_raise", "Raise ground"},
        {"wispshovel_pave", "Paved road"},
        {"wispshovel_level", "Level ground"},
        {"wispshovel_path", "Path"},
        {"wispshovel_dig_description", "Dig pits and trenches."},
        {"wispshovel_shape", "Shape"},
        {"wispshovel_side", "Side"},
        {"wispshovel_size", "Size"},
        {"wispshovel_wheel", "wheel"},
        {"wispshovel_free_level", "Free level"},
        {"wispshovel_circle", "Circle"},
        {"wispshovel_square", "Square"},
        {"wispshovel_lengthwise", "Lengthwise"},
        {"wispshovel_crosswise", "Crosswise"},
        {"wispshovel_wait", "Waiting for the previous action to finish"},
        {"wispshovel_stamina", "Not enough stamina"},
        {"wispshovel_stone", "Not enough stone"},
        {"wispshovel_save_error", "Could not save the character"},
        {"wispshovel_make_room", "Make room for stone"}
    };

    /// <summary>
    /// The copy constructor starts this table as a clone of English, so any key that is not
    /// reassigned below keeps its English text.
    /// </summary>
    private static readonly Dictionary<string, string> Russian = new(English){
        ["item_wispshovel"] = "Лопата",
        ["item_wispshovel_description"] = "Прочная лопата, выкованная из железа и серебра. Позволяет изменять ландшафт, прокладывать дороги и рассеивать туман Туманных земель благодаря заключённому в рукояти светлячку.",
        ["wispshovel_dig"] = "Копать",
        ["wispshovel_raise"] = "Поднять землю",
        ["wispshovel_pave"] = "Мощёная дорога",
        ["wispshovel_level"] = "Выровнять землю",
        ["wispshovel_path"] = "Тропинка",
        ["wispshovel_dig_description"] = "Выкапывайте ямы и рвы",
        ["wispshovel_shape"] = "Форма",
        ["wispshovel_side"] = "Сторона",
        ["wispshovel_size"] = "Размер",
        ["wispshovel_wheel"] = "колесо",
        ["wispshovel_free_level"] = "Свободно",
        ["wispshovel_circle"] = "Круг",
        ["wispshovel_square"] = "Квадрат",
        ["wispshovel_lengthwise"] = "Продольный",
        ["wispshovel_crosswise"] = "Поперечный",
        ["wispshovel_wait"] = "Ожидается завершение предыдущего действия",
        ["wispshovel_stamina"] = "Недостаточно выносливости",
        ["wispshovel_stone"] = "Недостаточно камня",
        ["wispshovel_save_error"] = "Не удалось сохранить персонажа",
        ["wispshovel_make_room"] = "Освободите место для камня"
    };

    /// <summary>
    /// Registers embedded English/Russian text and then overlays each
    /// language's file as modified by the player. Missing Russian keys fall
    /// back to the English text.
    /// </summary>
    internal static void Load() {
        // The localization object is fetched once and reused for both languages.
        var localization = LocalizationManager.Instance.GetLocalization();
        foreach (var languageName in new[] { "English", "Russian" }) {
            // The loop variable is copied into a local because AddTranslation takes the name by
            // ref, and a foreach iteration variable cannot be passed by ref.
            string language = languageName;
            var defaults = language == "Russian" ? Russian : English;
            // The player's overrides go into a fresh copy, so the static default tables are never
            // modified.
            var texts = new Dictionary<string, string>(defaults);
            try {
                // For Russian this resolves to
                // <config>/WispShovel/Translations/Russian/WispShovel.json.
                string dir = Path.Combine(Paths.ConfigPath, "WispShovel", "Translations", language);
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, "WispShovel.json");
                // Defaults are written only when the file is missing, so later player edits are
                // never overwritten. The file is written as UTF-8 without a byte-order mark.
                if (!File.Exists(file)) File.WriteAllText(file, JsonConvert.SerializeObject(defaults, Formatting.Indented), new UTF8Encoding(false));
                var external = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file));
                // Null values are skipped, and keys may carry a leading "$": both
                // "$wispshovel_dig" and "wispshovel_dig" replace the same entry. Keys that do not
                // appear in the defaults are added as well.
                if (external != null) foreach (var pair in external) if (pair.Value != null) texts[pair.Key.TrimStart('$')] = pair.Value;
            } catch (Exception ex) { Debug.LogWarning($"WispShovel: could not load {language} translation: {ex.Message}"); }
            // Registration runs even after a caught failure, so at minimum the embedded defaults
            // are registered.
            localization.AddTranslation(ref language, texts);
        }
    }

    internal static string Text(string key) {
        // Before Localization exists, a key missing from the English table makes the dictionary
        // indexer throw KeyNotFoundException.
        if (Localization.instance == null) return English[key];
        return Localization.instance.Localize("$" + key);
    }
}
