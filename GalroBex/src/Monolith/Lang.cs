/*
 * Turns the menu's English lines into Russian when the player has picked Russian, and otherwise
 * leaves them in English. Bind reads the choice from a BepInEx config entry and caches it in Ru.
 * It also keeps Ru in step with later changes, so it has to run before T or Count can return any
 * Russian. T looks a line up in Table in three tries: the whole line, the line without its leading
 * spaces, then an English prefix from Numbered followed by a number. Count builds a count label:
 * English callers supply the plural form, and Russian gets the label and then the number.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Monolith;

// The menu's own language: English or Russian. A line with no Russian entry stays in English.

internal static class Lang
{
    /// <summary>
    /// The two menu languages. Only Russian changes anything, because every check in this class
    /// compares against Russian. English is simply the case where no lookup happens and each line
    /// is returned as given.
    /// </summary>
    internal enum Language { English, Russian }
    /// <summary>
    /// The config entry that holds the choice. It stays null until Bind runs, so reading Pick.Value
    /// any earlier throws a NullReferenceException. T and Count never touch this entry and read the
    /// cached Ru flag instead.
    /// </summary>
    internal static ConfigEntry<Language> Pick;
    /// <summary>
    /// Cached result of Pick.Value == Language.Russian, read on every T and Count call. It starts
    /// false, so every line comes back in English until Bind runs. Bind sets it once from the
    /// stored value, and the SettingChanged handler keeps it current after that.
    /// </summary>
    internal static bool Ru;
    /// <summary>
    /// Creates the language entry in the given config file and ties the cached flag to it. Nothing
    /// in this class calls Bind, and T still works before it, only in English. Pick stays null
    /// until this call.
    /// </summary>
    internal static void Bind(ConfigFile c)
    {
        // The default that Bind uses only when the config file has no saved value yet. A Russian
        // system language gives Russian, and every other system language gives English, including
        // languages with no translation here such as German. Once a value is saved, that value
        // wins over this default on later launches.
        Language dflt = Application.systemLanguage == SystemLanguage.Russian ? Language.Russian : Language.English;
        // Section Menu, key Language. The description is a literal that never passes through T, so
        // it is written in both languages at once and reads the same whichever language is picked.
        Pick = c.Bind("Menu", "Language", dflt, "The language of the MONOLITH menu. / Язык меню MONOLITH.");
        // Reads the stored value once, right now. SettingChanged only fires on changes made after
        // this point. Without this line, a Russian value saved in an earlier session would leave
        // Ru false until the player changed the setting again.
        Ru = Pick.Value == Language.Russian;
        // Runs each time the entry's value changes after Bind. Ru is updated before
        // Profiles.Refill is called, so anything that call builds through T or Count already comes
        // out in the new language. Swapping these two steps would let that call see the old
        // language.
        Pick.SettingChanged += (s, e) => { Ru = Pick.Value == Language.Russian; Profiles.Refill(); };
    }

    // Russian for an English line; a line with no entry comes back as it is.
    internal static string T(string en)
    {
        // With English picked, every line comes back untouched, null included. A null or empty
        // line also comes back as it is in Russian. This keeps null away from TryGetValue, where
        // Dictionary throws ArgumentNullException for a null key.
        if (!Ru || string.IsNullOrEmpty(en)) return en;
        // Receives the translation from each TryGetValue below. It is shared by the first two
        // tries, and its value only counts when a lookup returned true.
        string s;
        // First try: the whole line as an exact key. The dictionary uses the default string
        // comparer, which is ordinal and case sensitive. So "None" and "none" need their own
        // entries, and punctuation and trailing spaces must match too. "Saved " with its trailing
        // space maps to "Сохранён профиль ", while "Saved" maps to "Сохранённые".
        if (Table.TryGetValue(en, out s)) return s;
        // The same words behind leading spaces.
        int pad = 0;
        while (pad < en.Length && en[pad] == ' ') pad++;
        // Second try: pad counts leading spaces only, not tabs. For "  Hitsound", pad is 2, the
        // lookup of "Hitsound" finds "Хитсаунд", and the result is "  Хитсаунд" with both spaces
        // kept. pad < en.Length skips a line of nothing but spaces, which would otherwise look up
        // the empty string. pad > 0 skips repeating the lookup the first try already made.
        // Trailing spaces are never trimmed, so " Hitsound " matches nothing here.
        if (pad > 0 && pad < en.Length && Table.TryGetValue(en.Substring(pad), out s))
            return en.Substring(0, pad) + s;
        // Lines that end in a number, such as "Taunt 2".
        for (int i = 0; i < Numbered.Length; i += 2)
            if (en.Length > Numbered[i].Length && en.StartsWith(Numbered[i], System.StringComparison.Ordinal)
                && char.IsDigit(en[en.Length - 1]))
                return Numbered[i + 1] + en.Substring(Numbered[i].Length);
        // Reached when no try matched, so an untranslated line shows in English rather than blank.
        // The third try above walks Numbered two items at a time, English prefix then its Russian.
        // The line must be longer than the prefix and end in a digit. "Taunt 12" starts with
        // "Taunt ", has 8 characters against 6, ends in '2', and becomes "Насмешка 12". "Taunt x"
        // ends in a letter and falls through to here. Only the last character is checked, so
        // "Weapon a1" still becomes "Оружие a1".
        return en;
    }

    // Counts. In Russian a Russian word carries the form by itself.
    internal static string Count(int n, string one, string many, string colon)
    {
        // In English, the number comes first and one or many is appended straight after it, so
        // those strings need their own leading space. Count(1, " weapon", " weapons", "weapons: ")
        // gives "1 weapon", while 0, 2 and negative numbers take many, as in "3 weapons". In
        // Russian, the colon label goes through T and the number follows, which avoids Russian
        // plural endings: the same call with 3 gives "оружий: 3". A colon label with no entry
        // comes back in English with the number after it.
        return Ru ? T(colon) + n : n + (n == 1 ? one : many);
    }

    // English prefix, then its Russian, for lines that end in a number.
    private static readonly string[] Numbered = { "Taunt ", "Насмешка ", "Weapon ", "Оружие ", "key ", "клавиша " };

    /// <summary>
    /// Maps each English line to its Russian line and is the only source of translations for T. The
    /// capacity of 340 is just a starting size, and more entries simply grow the dictionary. The
    /// initializer calls Add, so a repeated key throws while the class initializes, and the first
    /// use of Lang then fails with a TypeInitializationException. Several keys share one value,
    /// such as Width and Thickness. The language row's label swaps its halves, "Language / Язык"
    /// becoming "Язык / Language", so the picked language is always read first.
    /// </summary>
    private static readonly Dictionary<string, string> Table = new Dictionary<string, string>(340)
    {
        // Categories
        { "Crosshair", "Прицел" }, { "Viewmodel", "Вьюмодель" }, { "Camera", "Камера" },
        { "HUD", "HUD" }, { "Effects", "Эффекты" }, { "Players", "Игроки" }, { "Audio", "Звук" },
        { "Controls", "Управление" }, { "Mouse", "Мышь" }, { "Performance", "Оптимизация" },
        { "Other mods", "Другие моды" }, { "Keybinds", "Клавиши" }, { "Configs", "Конфиги" },

        // Page groupings
        { "General", "Общее" }, { "Position", "Положение" }, { "Motion", "Движение" }, { "Hide", "Скрытие" },
        { "Camera movement", "Движение камеры" },

        // Categories and index pages
        { "Open MONOLITH", "Открыть MONOLITH" }, { "Elements", "Элементы" }, { "Misc", "Прочее" },
        { "Hits", "Попадания" }, { "Kills", "Убийства" }, { "Guns", "Оружие" }, { "Graphics", "Графика" },
        { "Engine", "Движок" }, { "Current", "Текущий конфиг" }, { "Hitmarkers", "Хитмаркеры" }, { "Prompts", "Подсказки" },
        { "Per weapon", "Для отдельного оружия" }, { "Taunts", "Насмешки" }, { "search", "поиск" },
        // Category and page descriptions
        { "Crosshair and hitmarkers.", "Прицел и хитмаркеры." },
        { "Weapon position, FOV, sway and bob. Weapon camera based on Minimal Viewmodels Reborn by ferrowin.",
          "Положение оружия, FOV, покачивание и раскачка. Камера оружия основана на Minimal Viewmodels Reborn от ferrowin." },
        { "Screen tilt, shake, sprint and slide FOV, recoil. These steady your own camera. They change nothing for other players.",
          "Наклон экрана, тряска, FOV при беге и подкате, отдача. Делают вашу камеру стабильнее. Для других игроков ничего не меняется." },
        { "Pickup prompts, match stats, FPS, ping, slide timer.", "Подсказки подбора, статистика матча, FPS, пинг, таймер подката." },
        { "Tracers, casings, bodies, blood, vignette.", "Трассеры, гильзы, тела, кровь, виньетка." },
        { "The dark edge when a shot passes close.", "Тёмный край экрана, когда пуля пролетает рядом." },
        { "Forced enemy and teammate outfits, outline colors, mutes.", "Свои костюмы для врагов и союзников, цвета обводки, мут игроков." },
        { "Mute", "Без звука" },
        { "Auto GG", "Авто GG" }, { "Says your message in the chat when a match ends.", "Пишет ваше сообщение в чат, когда матч заканчивается." },
        { "Voice chat", "Голосовой чат" }, { "Text chat", "Текстовый чат" },
        { "You don't hear other players talk.", "Вы не слышите, как говорят другие игроки." },
        { "Chat messages of other players are not shown. Yours still are.",
          "Сообщения других игроков в чате не показываются. Ваши видны." },
        { "You don't hear other players taunt. Yours you still hear.",
          "Вы не слышите насмешки других игроков. Свои слышите." },
        { "Hitsounds, killsounds, gun volume.", "Хитсаунды, киллсаунды, громкость оружия." },
        { "Sensitivity in cm/360, extra keybinds, taunts.", "Чувствительность в см/360, доп. клавиши, насмешки." },
        { "Only your own playlists show when you host.", "При создании лобби видны только ваши плейлисты." },
        { "More FPS, steadier frames.", "Больше FPS, ровнее кадры." },
        { "Settings of your other mods, as Mod Menu by ferrowin lists them. They are not part of MONOLITH.",
          "Настройки других ваших модов, как в Mod Menu от ferrowin. Они не часть MONOLITH." },
        { "no options", "нет настроек" },
        { "Save, load and share configs: every setting, the game's and your sensitivity included.",
          "Сохранение, загрузка и обмен конфигами: все настройки, включая настройки игры и чувствительность." },
        { "Language, the menu key, menu animations, lobby options.",
          "Язык, клавиша меню, анимации меню, настройки лобби." },
        { "A weapon listed here uses its own FOV and position.", "У оружия из этого списка свои FOV и положение." },
        { "Pick a weapon, then its own FOV and position.", "Выберите оружие, затем его FOV и положение." },

        // Crosshair
        { "Style", "Стиль" },
        { "Default is the game crosshair. The others are the PNGs in the crosshairs folder.",
          "Стандарт это прицел игры. Остальные это PNG из папки прицелов." },
        { "Open folder", "Открыть папку" },
        { "Color", "Цвет" }, { "White keeps the picture's own colors.", "Белый сохраняет цвета картинки." },
        { "Size", "Размер" }, { "1 is the picture's own size at 1080p.", "1: размер самой картинки при 1080p." },
        { "Show when scoped", "Показывать в оптике" }, { "Hit color", "Цвет при попадании" },
        { "Change color on hit", "Менять цвет при попадании" }, { "The crosshair changes color for a moment on a hit.", "При попадании прицел на мгновение меняет цвет." },

        // Viewmodel
        { "GG message", "Сообщение GG" },
        { "FOV", "FOV" }, { "Left / right", "Влево / вправо" }, { "Down / up", "Вниз / вверх" }, { "Back / forward", "Назад / вперёд" },
        { "Weapon sway", "Покачивание оружия" }, { "How far the weapon lags behind when you turn, jump and land. 0 is none.", "Насколько оружие отстаёт при повороте, прыжке и приземлении. 0: нет." },
        { "Weapon bob", "Раскачка при ходьбе" }, { "How far the weapon moves up and down when you walk and stand. 0 is none.", "Насколько оружие качается вверх-вниз при ходьбе и стоя. 0: нет." },
        { "No viewmodel climb", "Без подъёма вьюмодели" }, { "No upward drift of the gun while you spray.", "Оружие не уходит вверх, пока вы стреляете очередью." },
        { "Left-handed", "Оружие в левой руке" }, { "Hide arms", "Скрыть руки" }, { "Hide viewmodel", "Скрыть вьюмодель" }, { "Hides your weapon and arms.", "Скрывает оружие и руки." },
        { "Weapon", "Оружие" }, { "None leaves this slot empty.", "Нет: место остаётся пустым." }, { "add a weapon", "добавить оружие" }, { "none", "нет" }, { "None", "Нет" },
        { "weapons: ", "оружий: " },

        // Camera
        { "No tilt", "Без наклона" }, { "No roll when you strafe, slide or turn.", "Камера не кренится при стрейфе, подкате и повороте." },
        { "No landing shake", "Без тряски при приземлении" }, { "No jump shake", "Без тряски при прыжке" }, { "Slide jumps, wall jumps and ceiling hits.", "Прыжки из подката, прыжки от стен и удары о потолок." },
        { "No vault shake", "Без тряски при перелезании" },
        { "Sprint FOV increase", "Прибавка FOV при беге" }, { "Degrees your FOV widens when you sprint. 0: none.", "На сколько градусов расширяется FOV при беге. 0: не расширяется." },
        { "Slide FOV increase", "Прибавка FOV при подкате" }, { "Degrees your FOV widens when you slide. 0: none.", "На сколько градусов расширяется FOV при подкате. 0: не расширяется." },
        { "Sprint slide FOV increase", "Прибавка FOV при подкате с разбега" }, { "Degrees your FOV widens when you slide out of a sprint. 0: none.", "На сколько градусов расширяется FOV при подкате с разбега. 0: не расширяется." },
        { "No recoil recovery", "Без возврата отдачи" }, { "When you let go of a spray, the camera stays where it is. In the game it swings down. AR, AK and Warden.", "Когда вы отпускаете зажим, камера остаётся на месте. В игре она уходит вниз. AR, AK и Warden." },

        // HUD
        { "No near miss vignette", "Без виньетки при пролёте пуль" }, { "Hide hitmarkers", "Скрыть хитмаркеры" },
        { "Line ends", "Концы линий" }, { "Length", "Длина" }, { "Width", "Толщина" }, { "Thickness", "Толщина" },
        { "Gap", "Зазор" },
        { "Animation", "Анимация" }, { "How far they pop. At 0 they stay still and fade out.", "Насколько сильно они увеличиваются. При 0 они неподвижны и исчезают." },
        { "Same headshot animation", "Обычная анимация хедшота" }, { "Headshots pop like bodyshots.", "Анимация хедшота такая же, как при попадании в тело." },
        { "Bodyshot color", "Цвет по телу" }, { "Headshot color", "Цвет хедшота" },
        { "Hide prompts", "Скрыть подсказки" }, { "On weapons, doors and buttons.", "На оружии, дверях и кнопках." },
        { "Hide the key in a prompt", "Скрыть клавишу в подсказке" }, { "Hides the [F] after a prompt.", "Скрывает [F] после подсказки." },
        { "Weapon highlight color", "Цвет подсветки оружия" }, { "The outline of the weapon you look at.", "Обводка оружия, на которое вы смотрите." },
        { "Hide FPS", "Скрыть FPS" }, { "Hide ping", "Скрыть пинг" },
        { "Slide cooldown timer", "Таймер подката" }, { "Shows the time until you can slide again under the crosshair, as text or a bar.",
            "Показывает под прицелом время до следующего подката, текстом или полоской." }, { "Off", "Выкл" }, { "Text", "Текст" }, { "Bar", "Полоса" },
        { "Minimal HUD color", "Цвет минималистичного HUD" }, { "Color of the game's Minimalist HUD, the speedometer and the slide cooldown timer.", "Цвет минималистичного HUD игры, спидометра и таймера подката." },
        { "Fewer UI animations", "Меньше анимаций интерфейса" }, { "No animations in menus and on the HUD.", "Без анимаций в меню и на HUD." },
        { "Hide default playlists", "Скрыть стандартные плейлисты" },
        { "Join message", "Сообщение при входе" }, { "The line everyone sees when you join. {name} is your name. Color and style tags work. Empty: the game's line.",
          "Строка, которую все видят при вашем входе. {name}: ваше имя. Работают теги цвета и стиля. Пусто: строка игры." },

        // Effects
        { "Tracers", "Трассеры" }, { "Hide my tracers", "Скрыть мои трассеры" }, { "Hide other players tracers", "Скрыть трассеры других игроков" },
        { "White keeps each gun's own color.", "Белый сохраняет цвет каждого оружия." }, { "Opacity", "Непрозрачность" }, { "Lower is fainter.", "Чем меньше, тем бледнее." },
        { "No bullet casings", "Без гильз" }, { "No casings from any gun, yours or other players. No casing sound.", "Без гильз у любого оружия, вашего и чужого. Без их звука." },
        { "Bodies and blood", "Тела и кровь" },
        { "Hide bodies", "Скрыть тела" }, { "Hides ragdolls, gibs and shot-off hats. Turn it off to pick which.", "Скрывает тела, ошмётки и сбитые шапки. Выключите, чтобы выбрать отдельно." },
        { "Hide ragdolls", "Скрыть рэгдоллы" }, { "Hide dropped hats", "Скрыть сбитые шапки" }, { "Hats that were shot off.", "Шапки, сбитые выстрелом." },
        { "No blood", "Без крови" }, { "Turn it off to pick which.", "Выключите, чтобы выбрать отдельно." },
        { "No hit blood", "Без крови при попадании" }, { "No death blood", "Без крови при смерти" }, { "No blood decals", "Без декалей крови" },

        // Players
        { "Enemies", "Враги" }, { "Teammates", "Союзники" }, { "Suit", "Костюм" }, { "Hat", "Шапка" }, { "their own", "как у них" },
        { "Only on your screen, from the next round.", "Только на вашем экране, со следующего раунда." }, { "Outline color", "Цвет обводки" },
        { "Lobby", "Лобби" }, { "Enemy outlines when I host", "Обводка врагов в моих лобби" },
        { "Friendly fire when I host", "Огонь по своим в моих лобби" },
        { "The game's lobby option, kept between launches. In other lobbies the host decides.",
          "Настройка лобби из игры, сохраняется между запусками. В чужих лобби решает хост." },
        { "The same setting as in the game. Only in lobbies with enemy outlines on.", "Та же настройка, что в игре. Только в лобби с обводкой врагов." },
        { "The same setting as in the game.", "Та же настройка, что в игре." },
        { "no hat", "без шапки" },

        // Audio
        { "Hitsound", "Хитсаунд" }, { "Headshot hitsound", "Хитсаунд в голову" }, { "Killsound", "Киллсаунд" }, { "Melee killsound", "Киллсаунд в ближнем бою" },
        { "Hitsound volume", "Громкость хитсаунда" },
        { "Headshot hitsound volume", "Громкость хитсаунда в голову" },
        { "Killsound volume", "Громкость киллсаунда" },
        { "Melee killsound volume", "Громкость киллсаунда ближнего боя" },
        { "100 is normal.", "100: обычная громкость." },
        { "Gun sound volume", "Громкость оружия" }, { "Shots, reloads, clicks, casings.", "Выстрелы, перезарядка, щелчки, гильзы." },
        { "Default", "Стандарт" }, { "not a picture", "не картинка" },
        { "Same as Hit", "Как попадание" }, { "Same as Kill", "Как убийство" },

        // Controls
        { "Second jump key", "Вторая клавиша прыжка" }, { "Third jump key", "Третья клавиша прыжка" },
        { "Swap weapons", "Смена оружия" }, { "Works next to your own jump key. Press E, then a key, mouse button or scroll.", "В дополнение к вашей клавише прыжка. Нажмите E, затем клавишу, кнопку мыши или прокрутку." },
        { "Put scroll up on one and scroll down on the other to jump with the whole wheel. Press E, then a key, mouse button or scroll.",
          "На одну прокрутку вверх, на другую вниз: прыжок на всём колесе. Нажмите E, затем клавишу, кнопку мыши или прокрутку." },
        { "Same as Swap in the game's settings. Press E, then a key or mouse button, or scroll to use the wheel.",
          "То же, что смена оружия в настройках игры. Нажмите E, затем клавишу, кнопку мыши или прокрутку для колеса." },
        { "not set", "не задано" }, { "scroll wheel", "колесо мыши" },
        { "Press E, then its new key. Enter sets no key.", "Нажмите E, затем новую клавишу. Enter: без клавиши." },
        { "off", "выкл" }, { "scroll up", "колесо вверх" }, { "scroll down", "колесо вниз" },
        { "mouse 3", "мышь 3" }, { "mouse 4", "мышь 4" }, { "mouse 5", "мышь 5" },
        { "Sensitivity in cm/360", "Чувствительность в см/360" }, { "Turn it off to use the game's sensitivity.", "Выключите, чтобы использовать чувствительность игры." },
        { "Mouse DPI", "DPI мыши" }, { "The DPI of your mouse.", "DPI вашей мыши." }, { "cm/360", "см/360" }, { "How far you move the mouse for one full turn.", "Сколько двигать мышь для полного оборота." },
        { "ADS multiplier", "Множитель при прицеливании" }, { "Scoped multiplier", "Множитель в оптике" }, { "1 feels the same as hip fire.", "1: так же, как без прицеливания." },

        // Performance
        { "Reduce VFX+", "Меньше эффектов+" }, { "Fewer effects for more FPS: no shadows, rain or screen effects, fewer lights and particles.", "Меньше эффектов ради FPS: без теней, дождя и экранных эффектов, меньше света и частиц." },
        { "No post-processing", "Без постобработки" }, { "Turns off color grading and screen effects. Menus lose their blur and the brightness slider stops working.", "Отключает цветокоррекцию и эффекты экрана. Меню без размытия, ползунок яркости не работает." },
        { "Lower textures", "Уменьшить текстуры" }, { "Like picmip. 0 is full quality, 3 is the lowest.", "Как picmip. 0: полное качество, 3: самое низкое." },
        { "Anisotropic filtering", "Анизотропная фильтрация" }, { "Keeps textures sharp when seen at an angle, such as a floor further away. The game leaves it off.", "Текстуры остаются чёткими под углом, например пол вдали. В игре она выключена." },
        { "Engine tweaks", "Твики движка" }, { "Fixes to the game's own code: more FPS and fewer stutters. Nothing you see, hear or send changes.", "Исправления кода самой игры: больше FPS и меньше подтормаживаний. То, что вы видите, слышите и отправляете, не меняется." },
        { "Single camera viewmodel", "Вьюмодель на одной камере" }, { "Draws your weapon with the main camera instead of a second one. Slightly more FPS. Not used while you hold a melee weapon.", "Оружие рисует основная камера, а не вторая. Немного больше FPS. Не работает с оружием ближнего боя." },
        { "FPS cap", "Ограничение FPS" }, { "A steadier cap than the game's own: every frame is the same length. Not in the main menu.", "Ровнее, чем ограничение самой игры: все кадры одной длины. Не в главном меню." },
        { "Max FPS", "Макс. FPS" }, { "Set it a bit below what your PC holds on busy maps.", "Ставьте немного ниже того, что ваш ПК держит на тяжёлых картах." },
        { "Match stats", "Статистика матча" }, { "Kills, deaths and damage: after each round, on the Tab screen and after the match.", "Убийства, смерти и урон: после каждого раунда, на экране Tab и после матча." },

        // Configs and keybinds
        { "Language / Язык", "Язык / Language" },
        { "Open this menu", "Открыть это меню" },
        { "Press E, then the key.", "Нажмите E, затем клавишу." },
        { "Presets", "Пресеты" }, { "Saved", "Сохранённые" },

        // Credits
        { "Credits", "Благодарности" }, { "Menu", "Меню" }, { "Menu inspired by the STRAFTAT theme for Far Manager by tobrask.", "Меню по теме STRAFTAT для Far Manager от tobrask." },
        { "Slide timer", "Таймер подката" }, { "Slide cooldown timer based on MovementPro by pellumo.", "Таймер подката основан на MovementPro от pellumo." },
        { "No blood was originally made by hadrel.", "Без крови изначально сделал hadrel." },
        { "Interaction prompts", "Подсказки взаимодействия" }, { "Interaction prompt tweaks were originally made by mistovar.", "Настройки подсказок взаимодействия изначально сделал mistovar." },
        { "Weapon outlines", "Обводка оружия" }, { "Weapon outline tweaks were originally made by mistovar.", "Настройки обводки оружия изначально сделал mistovar." },
        { "No tilt and the shake switches build on NoCameraRoll by brunmoss.", "«Без наклона» и переключатели тряски основаны на NoCameraRoll от brunmoss." },
        { "Weapon camera", "Камера оружия" }, { "Weapon camera based on Minimal Viewmodels Reborn by ferrowin.", "Камера оружия основана на Minimal Viewmodels Reborn от ferrowin." },
        { "Mod Menu support", "Поддержка Mod Menu" }, { "Works with mods made for Mod Menu by ferrowin.", "Работает с модами для Mod Menu от ferrowin." },
        { "Undo load", "Отменить загрузку" }, { "Redo load", "Вернуть загрузку" }, { "Save as new", "Сохранить как новый" },
        { "Export to clipboard", "Экспорт в буфер" }, { "Include controls", "Вместе с управлением" },
        { "Loading a config also sets its sensitivity and keybinds.", "Загрузка конфига задаёт и его чувствительность, и клавиши." },
        { "Overwrite", "Перезаписать" },
        { "Back to the config you loaded last.", "Возврат к последнему загруженному конфигу." },
        { "Copy a line from a friend (it starts with MONOLITH:), then press E here. It is saved under its name.",
          "Скопируйте строку от друга (она начинается с MONOLITH:) и нажмите здесь E. Она сохранится под своим именем." },
        { "Loads everything. Sensitivity and keybinds only when Include controls is on.",
          "Загружает всё. Чувствительность и клавиши только при включённом пункте Вместе с управлением." },
        { "Saves your current config under a name. A config with the same name is replaced.",
          "Сохраняет текущий конфиг под именем. Конфиг с тем же именем заменяется." },
        { "Back to what you had before the last load or import, sensitivity and keybinds included.",
          "Возврат к тому, что было до последней загрузки или импорта, включая чувствительность и клавиши." },
        { "Nothing to undo.", "Нечего отменять." }, { "Back to what you had before the last load.", "Возвращено то, что было до последней загрузки." },
        { "The load is back.", "Загрузка возвращена." },
        { "Your config as one line of text. Paste it to a friend.", "Ваш конфиг одной строкой текста. Отправьте её другу." },
        { "Import from clipboard", "Импорт из буфера" },
        { "Load", "Загрузить" }, { "This config as one line of text. Paste it to a friend.", "Этот конфиг одной строкой текста. Вставьте его другу." },
        { "Saves your current config under this name.", "Сохраняет текущий конфиг под этим именем." },
        { "Delete", "Удалить" }, { "The config veltran plays with, except sensitivity and keybinds.", "Конфиг, с которым играет veltran, кроме чувствительности и клавиш." },
        { "The config orsika plays with, except sensitivity and keybinds.", "Конфиг, с которым играет orsika, кроме чувствительности и клавиш." },
        { "Defaults", "По умолчанию" }, { "Every mod setting back to its default, except keybinds and outline colors. The game's own settings stay as they are.",
          "Все настройки модов к значениям по умолчанию, кроме клавиш и цветов обводки. Настройки самой игры не меняются." },
        // Result fragments
        { ": E again", ": ещё раз E" }, { ": click again", ": ещё клик" },
        { "No name given, nothing saved.", "Имя не задано, ничего не сохранено." },
        { "Overwrote ", "Перезаписан профиль " }, { "Saved ", "Сохранён профиль " }, { "Deleted ", "Удалён профиль " },
        { "Loaded ", "Загружен профиль " },
        { "Settings changed: ", "Изменено настроек: " }, { " Undo load brings back what you had.", " Отмена загрузки вернёт прежнее." },
        { "Differences from the defaults: ", "Отличий от настроек по умолчанию: " },
        { "Copied. Paste it to a friend. They copy the line and use Import from clipboard.",
          "Скопировано. Отправьте строку другу. Он копирует её и нажимает «Импорт из буфера»." },
        { "Could not reach the clipboard: ", "Буфер обмена недоступен: " },
        { "No config on the clipboard. Copy the whole line, from MONOLITH: to the end.",
          "В буфере нет конфига. Скопируйте всю строку, от MONOLITH: до конца." },

        // Menu UI
        { "back to ", "назад: " }, { "Back one page.", "На страницу назад." }, { "Default: ", "По умолчанию: " },
        { "on", "вкл" }, { "empty", "пусто" }, { "(empty)", "(пусто)" }, { "Nothing found.", "Ничего не найдено." },
        { "Not in the menu", "Не в меню" }, { "search: ", "поиск: " }, { "press a key…", "нажмите клавишу…" },
        { "Did not work: ", "Не получилось: " },

        // Footer hints
        { "reset", "сброс" }, { "remove", "убрать" },
        { "move", "выбор" }, { "set", "изменить" }, { "open", "открыть" }, { "default", "сброс" },
        { "back", "назад" }, { "close", "закрыть" }, { "select", "выбрать" }, { "cancel", "отмена" },
        { "hex value", "hex-код" },

        // Placeholder values
        { "Key", "Клавиша" }, { "press one", "нажмите" }, { "ok", "ок" }, { "Hex", "Hex" },

        // Search prompt and its hints
        { "delete", "стереть" }, { "type", "текст" }, { "to search", "для поиска" }, { "leave search", "выйти из поиска" },

        // Crosshair styles
        { "Squared", "Прямые" }, { "Rounded", "Скруглённые" }, { "Spiked", "Острые" },

        // Update notice
        { " is out", " вышел" }, { "Update it in ", "Обновите в: " },
        { "Click to get it on Thunderstore", "Нажмите, чтобы скачать на Thunderstore" },
        { "(close the game before you install)", "(закройте игру перед установкой)" }, { "your mod manager", "ваш менеджер модов" },

        // Said while nothing is on: a style picked, a switch off.
        { "Style is Default.", "Выбран стиль Стандарт." },
        { "Change color on hit is off.", "Смена цвета при попадании выключена." },
        { "Hide hitmarkers is on.", "Хитмаркеры скрыты." },
        { "Animation is 0.", "Анимация равна 0." },
        { "Hide viewmodel is on.", "Вьюмодель скрыта." }, { "No weapon is picked.", "Оружие не выбрано." },
        { "Hide prompts is on.", "Подсказки скрыты." },
        { "All tracers are hidden.", "Все трассеры скрыты." },
        { "Hide bodies is on.", "Тела скрыты." }, { "No blood is on.", "Кровь отключена." },
        { "No sound is picked.", "Звук не выбран." },
        { "Sensitivity in cm/360 is off.", "Чувствительность в см/360 выключена." },
        { "FPS cap is off.", "Ограничение FPS выключено." },
        { "Auto GG is off.", "Авто GG выключено." },
        // Sound folders
        { "You hear each one as you go through the list. Add your own sound files to plugins/MONOLITH/HitSounds.",
          "В списке каждый звук можно услышать. Свои звуки кладите в plugins/MONOLITH/HitSounds." },
        { "You hear each one as you go through the list. Add your own sound files to plugins/MONOLITH/HeadHitSounds.",
          "В списке каждый звук можно услышать. Свои звуки кладите в plugins/MONOLITH/HeadHitSounds." },
        { "You hear each one as you go through the list. Add your own sound files to plugins/MONOLITH/KillSounds.",
          "В списке каждый звук можно услышать. Свои звуки кладите в plugins/MONOLITH/KillSounds." },
        { "You hear each one as you go through the list. Add your own sound files to plugins/MONOLITH/MeleeKillSounds.",
          "В списке каждый звук можно услышать. Свои звуки кладите в plugins/MONOLITH/MeleeKillSounds." }
    };
}
