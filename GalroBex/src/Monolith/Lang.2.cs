/*
 * Translates the menu's English strings into Russian when the Menu/Language setting is Russian,
 * and otherwise hands them back unchanged. Bind has to run first: it creates the setting, fills
 * the cached flag Ru and keeps Ru up to date when the setting changes. Until Bind runs, Ru is
 * false and every call to T returns its input as it is. T tries an exact table match first, then
 * the same match with leading spaces set aside, and then a numbered-name rule built from prefix
 * pairs. Count builds counted labels, with English and Russian word orders that differ.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Monolith
{
    /// <summary>The menu's language. One setting, Menu/Language, English or Russian.
    /// Every string the submodules hand to the menu goes through T, so nothing about
    /// the code is language-specific.
    ///
    /// The default is Russian when the system language is Russian, English otherwise.</summary>
    internal static class Lang
    {
        /// <summary>
        /// The two values the language setting can hold. Bind picks Russian or English as the
        /// default, and T only tests whether the value is Russian, so English is what any other
        /// value would behave like.
        /// </summary>
        internal enum Language { English, Russian }

        /// <summary>
        /// Maps exact English menu text to its Russian text, with case-sensitive ordinal keys:
        /// "None" and "none", or "Reset" and "reset", are separate entries. Keys must be unique,
        /// because the collection initializer calls Add, and a repeated key would throw while the
        /// class is being initialised, which makes every member of Lang unusable. Values may
        /// repeat, so "Width" and "Thickness" share one translation. The number passed in is only
        /// the starting capacity. The "Language / Язык" entry maps to its mirror image, so the
        /// language's own name always comes first.
        /// </summary>
        static readonly Dictionary<string, string> Table = new Dictionary<string, string>(307)
        {
            { "Crosshair", "Прицел" },
            { "Viewmodel", "Вьюмодель" },
            { "Camera", "Камера" },
            { "HUD", "HUD" },
            { "Effects", "Эффекты" },
            { "Players", "Игроки" },
            { "Audio", "Звук" },
            { "Controls", "Управление" },
            { "Mouse", "Мышь" },
            { "Performance", "Оптимизация" },
            { "Other mods", "Другие моды" },
            { "Keys", "Клавиши" },
            { "Configs", "Конфиги" },
            { "General", "Общее" },
            { "Screen", "Экран" },
            { "Hitmarkers", "Хитмаркеры" },
            { "Prompts", "Подсказки" },
            { "Per weapon", "Для отдельного оружия" },
            { "Taunts", "Насмешки" },
            { "search", "поиск" },
            { "Style, color, size.", "Стиль, цвет, размер." },
            { "Where your weapon sits, how much it moves. Weapon camera based on Minimal Viewmodels Reborn by Fenwick.", "Где находится оружие и как сильно оно двигается. Камера оружия основана на Minimal Viewmodels Reborn от Fenwick." },
            { "Tilt, shake, sprint FOV, recoil.", "Наклон, тряска, FOV при беге, отдача." },
            { "Hitmarkers, prompts, counters.", "Хитмаркеры, подсказки, счётчики." },
            { "Shape, size, animation, colors.", "Форма, размер, анимация, цвета." },
            { "The texts on weapons, doors and buttons.", "Надписи на оружии, дверях и кнопках." },
            { "Tracers, casings, bodies, blood, vignette.", "Трассеры, гильзы, тела, кровь, виньетка." },
            { "The dark edge when a shot passes close.", "Тёмный край экрана, когда пуля пролетает рядом." },
            { "How other players look on your screen, from the next round. Lobby options.", "Как другие игроки выглядят на вашем экране, со следующего раунда. Настройки лобби." },
            { "Hitsounds, killsounds, gun volume.", "Хитсаунды, киллсаунды, громкость оружия." },
            { "Sensitivity in cm/360, extra keys, taunts.", "Чувствительность в см/360, доп. клавиши, насмешки." },
            { "Only your own playlists show when you host.", "При создании лобби видны только ваши плейлисты." },
            { "More FPS, steadier frames.", "Больше FPS, ровнее кадры." },
            { "Settings of the other mods you have installed. Not part of MONOLITH. Works with mods made for Mod Menu by Fenwick.", "Настройки других установленных модов. Не часть MONOLITH. Работает с модами для Mod Menu от Fenwick." },
            { "no options", "нет настроек" },
            { "Move a taunt to another key, or switch it off.", "Перенесите насмешку на другую клавишу или отключите её." },
            { "Save, load and share configs: every setting, the game's included. Sensitivity is never included.", "Сохранение, загрузка и обмен конфигами: все настройки, включая настройки игры. Чувствительность не входит никогда." },
            { "Language, the menu key, menu animations, playlists.", "Язык, клавиша меню, анимации меню, плейлисты." },
            { "A weapon listed here uses its own FOV and position.", "У оружия из этого списка свои FOV и положение." },
            { "Custom crosshair", "Свой прицел" },
            { "Off: the game crosshair.", "Выкл: прицел игры." },
            { "Style", "Стиль" },
            { "Every PNG in plugins/MONOLITH/Crosshairs. Add your own there and restart the game.", "Каждый PNG в plugins/MONOLITH/Crosshairs. Добавьте свои туда и перезапустите игру." },
            { "Color", "Цвет" },
            { "White keeps the picture's own colors.", "Белый сохраняет цвета картинки." },
            { "Size", "Размер" },
            { "1 is the picture's own size at 1080p.", "1: размер самой картинки при 1080p." },
            { "Show when scoped", "Показывать в оптике" },
            { "Hit color", "Цвет при попадании" },
            { "The crosshair changes color for a moment on a hit.", "При попадании прицел на мгновение меняет цвет." },
            { "color", "цвет" },
            { "preview", "превью" },
            { "FOV", "FOV" },
            { "Left / right", "Влево / вправо" },
            { "Down / up", "Вниз / вверх" },
            { "Back / forward", "Назад / вперёд" },
            { "Sway", "Покачивание" },
            { "Sway when you turn, jump and land. 0 is none.", "Покачивание при повороте, прыжке и приземлении. 0: нет." },
            { "Bob", "Раскачка при ходьбе" },
            { "Bob when you walk and stand. 0 is none.", "Раскачка при ходьбе и стоя. 0: нет." },
            { "No viewmodel climb", "Без подъёма вьюмодели" },
            { "No upward drift of the gun while you spray.", "Оружие не уходит вверх, пока вы стреляете очередью." },
            { "Left-handed", "Оружие в левой руке" },
            { "Hide arms", "Скрыть руки" },
            { "Hide viewmodel", "Скрыть вьюмодель" },
            { "Hides your weapon and arms.", "Скрывает оружие и руки." },
            { "Weapon", "Оружие" },
            { "None leaves this slot empty.", "Нет: место остаётся пустым." },
            { "add a weapon", "добавить оружие" },
            { "none", "нет" },
            { "None", "Нет" },
            { "weapons: ", "оружий: " },
            { "No tilt", "Без наклона" },
            { "No roll when you strafe, slide or turn.", "Камера не кренится при стрейфе, подкате и повороте." },
            { "No landing shake", "Без тряски при приземлении" },
            { "No jump shake", "Без тряски при прыжке" },
            { "Slide jumps, wall jumps and ceiling hits.", "Прыжки из подката, прыжки от стен и удары о потолок." },
            { "No vault shake", "Без тряски при перелезании" },
            { "No sprint FOV", "Без FOV при беге" },
            { "Your FOV stays the same when you sprint and slide. Off: it widens like in the game.", "FOV не меняется при беге и подкате. Выкл.: расширяется как в игре." },
            { "Better recoil", "Улучшенная отдача" },
            { "With the AR, AK and Warden, recoil moves your aim instead of shaking the camera.", "У AR, AK и Warden отдача двигает прицел, а не трясёт камеру." },
            { "No near miss vignette", "Без виньетки при пролёте пуль" },
            { "Hide hitmarkers", "Скрыть хитмаркеры" },
            { "Line ends", "Концы линий" },
            { "Length", "Длина" },
            { "Width", "Толщина" },
            { "Thickness", "Толщина" },
            { "Gap", "Зазор" },
            { "Static hitmarkers", "Статичные хитмаркеры" },
            { "They fade out without popping.", "Они исчезают без увеличения." },
            { "Animation size", "Сила анимации" },
            { "How far they pop.", "Насколько сильно они увеличиваются." },
            { "Same headshot animation", "Хедшот как обычное попадание" },
            { "Headshots pop like bodyshots.", "Анимация хедшота такая же, как при попадании в тело." },
            { "Bodyshot color", "Цвет попадания в тело" },
            { "Headshot color", "Цвет хедшота" },
            { "Shotgun color", "Цвет для дробовика" },
            { "The black bodyshot hitmarker of the shotgun and a few other guns.", "Чёрный хитмаркер попадания в тело у дробовика и ещё нескольких пушек." },
            { "hidden", "скрыты" },
            { "static", "статичные" },
            { "Hide prompts", "Скрыть подсказки" },
            { "On weapons, doors and buttons.", "На оружии, дверях и кнопках." },
            { "Hide the key in a prompt", "Скрыть клавишу в подсказке" },
            { "Hides the [F] after a prompt.", "Скрывает [F] после подсказки." },
            { "Weapon highlight color", "Цвет подсветки оружия" },
            { "The outline of the weapon you look at.", "Обводка оружия, на которое вы смотрите." },
            { "Hide FPS", "Скрыть FPS" },
            { "Hide ping", "Скрыть пинг" },
            { "Slide cooldown timer", "Таймер подката" },
            { "Shows the time until you can slide again under the crosshair, as text or a bar.", "Показывает под прицелом время до следующего подката, текстом или полоской." },
            { "Minimal HUD color", "Цвет минимального HUD" },
            { "Color of the minimal HUD, speedometer and slide cooldown timer.", "Цвет минимального HUD, спидометра и таймера подката." },
            { "Fewer UI animations", "Меньше анимаций интерфейса" },
            { "No animations in menus and on the HUD.", "Без анимаций в меню и на HUD." },
            { "Hide default playlists", "Скрыть стандартные плейлисты" },
            { "Join message", "Сообщение при входе" },
            { "The line everyone sees when you join a lobby. {name} is your name. Color, bold, italic, underline and strikethrough tags work. Up to 120 letters, tags not counted. Leave it empty for the game's line.", "Строка, которую все видят, когда вы входите в лобби. {name}: ваше имя. Теги цвета, жирного, курсива, подчеркивания и зачеркивания работают. До 120 букв, теги не считаются. Пусто: строка игры." },
            { "Tracers", "Трассеры" },
            { "Hide my tracers", "Скрыть мои трассеры" },
            { "Hide other players tracers", "Скрыть трассеры других игроков" },
            { "White keeps each gun's own color.", "Белый сохраняет цвет каждого оружия." },
            { "Opacity", "Непрозрачность" },
            { "Lower is fainter.", "Чем меньше, тем бледнее." },
            { "No bullet casings", "Без гильз" },
            { "No casings from any gun, yours or other players. No casing sound.", "Без гильз у любого оружия, вашего и чужого. Без их звука." },
            { "Bodies and blood", "Тела и кровь" },
            { "Hide bodies", "Скрыть тела" },
            { "Hides ragdolls, gibs and shot-off hats. Turn it off to pick which.", "Скрывает тела, ошмётки и сбитые шапки. Выключите, чтобы выбрать отдельно." },
            { "Hide ragdolls", "Скрыть рэгдоллы" },
            { "Hide dropped hats", "Скрыть сбитые шапки" },
            { "Hats that were shot off.", "Шапки, сбитые выстрелом." },
            { "No blood", "Без крови" },
            { "Turn it off to pick which.", "Выключите, чтобы выбрать отдельно." },
            { "No hit blood", "Без крови при попадании" },
            { "No death blood", "Без крови при смерти" },
            { "No blood decals", "Без декалей крови" },
            { "Enemies", "Враги" },
            { "Teammates", "Союзники" },
            { "Suit", "Костюм" },
            { "Hat", "Шапка" },
            { "their own", "как у них" },
            { "From the next round.", "Со следующего раунда." },
            { "Outline color", "Цвет обводки" },
            { "Lobby", "Лобби" },
            { "Enemy outlines when I host", "Обводка врагов в моих лобби" },
            { "Friendly fire when I host", "Огонь по своим в моих лобби" },
            { "The game's lobby option, kept between launches. In other lobbies the host decides.", "Настройка лобби из игры, сохраняется между запусками. В чужих лобби решает хост." },
            { "The same setting as in the game. Only in lobbies with enemy outlines on.", "Та же настройка, что в игре. Только в лобби с обводкой врагов." },
            { "The same setting as in the game.", "Та же настройка, что в игре." },
            { "enemies", "враги" },
            { "teammates", "союзники" },
            { "no picture", "нет превью" },
            { "no hat", "без шапки" },
            { "shown once a", "появится после" },
            { "map has loaded", "загрузки карты" },
            { "Hitsound", "Хитсаунд" },
            { "Headshot hitsound", "Хитсаунд в голову" },
            { "Killsound", "Киллсаунд" },
            { "Melee killsound", "Киллсаунд в ближнем бою" },
            { "volume", "громкость" },
            { "100 is normal.", "100: обычная громкость." },
            { "Gun sound volume", "Громкость оружия" },
            { "Shots, reloads, clicks, casings.", "Выстрелы, перезарядка, щелчки, гильзы." },
            { "Default", "Стандарт" },
            { "Same as Hit", "Как попадание" },
            { "Same as Kill", "Как убийство" },
            { "Sensitivity in cm/360", "Чувствительность в см/360" },
            { "Turn it off to use the game's sensitivity.", "Выключите, чтобы использовать чувствительность игры." },
            { "Mouse DPI", "DPI мыши" },
            { "The DPI of your mouse.", "DPI вашей мыши." },
            { "cm/360", "см/360" },
            { "How far you move the mouse for one full turn.", "Сколько двигать мышь для полного оборота." },
            { "ADS multiplier", "Множитель при прицеливании" },
            { "Scoped multiplier", "Множитель в оптике" },
            { "1 feels the same as hip fire.", "1: так же, как без прицеливания." },
            { "Reduce VFX+", "Меньше эффектов+" },
            { "No shadows, rain, light rays or screen effects. Fewer lights and particles. No sparks, debris or smoke from explosions. No glass shards or broken off pieces.", "Без теней, дождя, лучей света и экранных эффектов. Меньше источников света и частиц. Без искр, обломков и дыма от взрывов. Без осколков стекла и отколотых кусков." },
            { "No post-processing", "Без постобработки" },
            { "Turns off color grading and screen effects. Menus lose their blur and the brightness slider stops working.", "Отключает цветокоррекцию и эффекты экрана. Меню без размытия, ползунок яркости не работает." },
            { "Lower textures", "Уменьшить текстуры" },
            { "Like picmip. 0 is full quality, 3 is the lowest.", "Как picmip. 0: полное качество, 3: самое низкое." },
            { "Ultimate tweaks", "Ultimate-твики" },
            { "Fixes slow game code, uses fewer worker threads, removes the voice key freeze and compiles code at start.", "Исправляет медленный код игры, меньше рабочих потоков, без зависания на клавише голоса, код компилируется при запуске." },
            { "Performance viewmodel", "Быстрая вьюмодель" },
            { "One camera draws everything, your weapon included. Slightly more FPS. Not used while you hold a melee weapon.", "Одна камера рисует всё, включая оружие. Немного больше FPS. Не работает с оружием ближнего боя." },
            { "FPS cap", "Ограничение FPS" },
            { "Replaces the game's FPS cap, which can be up to 1 ms off per frame. This one keeps every frame the same length. Not in the main menu.", "Заменяет ограничение FPS игры, которое ошибается до 1 мс на кадр. Здесь все кадры одной длины. Не в главном меню." },
            { "  Max FPS", "  Макс. FPS" },
            { "Set it a bit below what your PC holds on busy maps.", "Ставьте немного ниже того, что ваш ПК держит на тяжёлых картах." },
            { "Match stats", "Статистика матча" },
            { "Kills, deaths and damage of each round on the round-end screen, the match so far over each name on the Tab screen, and a full board after the match.", "Убийства, смерти и урон за раунд на экране конца раунда, итог матча над именами на экране Tab и полная таблица после матча." },
            { "Second jump key", "Вторая клавиша прыжка" },
            { "Third jump key", "Третья клавиша прыжка" },
            { "Swap weapons", "Смена оружия" },
            { "Next to your own jump key. Press Enter, then a key, mouse button or scroll.", "В дополнение к вашей клавише прыжка. Нажмите Enter, затем клавишу, кнопку мыши или прокрутку." },
            { "Scroll up on one and scroll down on the other: jump on the whole wheel. Press Enter, then a key, mouse button or scroll.", "На одну прокрутку вверх, на другую вниз: прыжок на всём колесе. Нажмите Enter, затем клавишу, кнопку мыши или прокрутку." },
            { "Same as Swap in the game's settings. Press Enter, then a key or mouse button, or scroll to use the wheel.", "То же, что смена оружия в настройках игры. Нажмите Enter, затем клавишу, кнопку мыши или прокрутку для колеса." },
            { "not set", "не задано" },
            { "scroll wheel", "колесо мыши" },
            { "number keys", "цифры" },
            { "changed: ", "изменено: " },
            { "Press Enter, then its new key. Press Enter twice for no key.", "Нажмите Enter, затем новую клавишу. Enter дважды: без клавиши." },
            { "off", "выкл" },
            { "scroll up", "колесо вверх" },
            { "scroll down", "колесо вниз" },
            { "mouse 3", "мышь 3" },
            { "mouse 4", "мышь 4" },
            { "mouse 5", "мышь 5" },
            { "Language / Язык", "Язык / Language" },
            { "Open this menu", "Открыть это меню" },
            { "Press Enter, then the key.", "Нажмите Enter, затем клавишу." },
            { "Presets", "Пресеты" },
            { "Saved", "Сохранённые" },
            { "Version", "Версия" },
            { "Credits", "Благодарности" },
            { "Menu", "Меню" },
            { "Menu inspired by the STRAFTAT theme for Far Manager by Orrin.", "Меню по теме STRAFTAT для Far Manager от Orrin." },
            { "Slide timer", "Таймер подката" },
            { "Slide cooldown timer based on MovementPro by Tamsel.", "Таймер подката основан на MovementPro от Tamsel." },
            { "Tilt and shake switches", "Наклон и тряска" },
            { "Camera tilt and shake switches build on NoCameraRoll by Brisco.", "Переключатели наклона и тряски основаны на NoCameraRoll от Brisco." },
            { "Weapon camera", "Камера оружия" },
            { "Weapon camera based on Minimal Viewmodels Reborn by Fenwick.", "Камера оружия основана на Minimal Viewmodels Reborn от Fenwick." },
            { "Mod Menu support", "Поддержка Mod Menu" },
            { "Works with mods made for Mod Menu by Fenwick.", "Работает с модами для Mod Menu от Fenwick." },
            { "Undo load", "Отменить загрузку" },
            { "Redo load", "Вернуть загрузку" },
            { "Save as new", "Сохранить как новый" },
            { "Export to clipboard", "Экспорт в буфер" },
            { "Include keybinds", "Вместе с клавишами" },
            { "Overwrite", "Перезаписать" },
            { "Back to the config you loaded last.", "Возврат к последнему загруженному конфигу." },
            { "Copy a line from a friend (it starts with MONOLITH:), then press Enter here. It is saved under its name.", "Скопируйте строку от друга (она начинается с MONOLITH:) и нажмите здесь Enter. Она сохранится под своим именем." },
            { "Loads everything except sensitivity. Keybinds only when Include keybinds is on.", "Загружает всё, кроме чувствительности. Клавиши только при включённом пункте Вместе с клавишами." },
            { "Saves your current config under a name. A config with the same name is replaced.", "Сохраняет текущий конфиг под именем. Конфиг с тем же именем заменяется." },
            { "Back to what you had before the last load or import, keybinds included.", "Возврат к тому, что было до последней загрузки или импорта, включая клавиши." },
            { "Nothing to undo.", "Нечего отменять." },
            { "Back to what you had before the last load.", "Возвращено то, что было до последней загрузки." },
            { "The load is back.", "Загрузка возвращена." },
            { "The MONOLITH version you have. When a newer one is out, the main menu says so.", "Ваша версия MONOLITH. Когда выйдет новая, главное меню об этом скажет." },
            { "Your config as one line of text. Paste it to a friend.", "Ваш конфиг одной строкой текста. Отправьте её другу." },
            { "Import from clipboard", "Импорт из буфера" },
            { "Copy a line from a friend (it starts with MONOLITH:), then press Enter here. Yours is kept as \"previous config\".", "Скопируйте строку от друга (она начинается с MONOLITH:) и нажмите здесь Enter. Ваш конфиг сохранится как «previous config»." },
            { "Load", "Загрузить" },
            { "This config as one line of text. Paste it to a friend.", "Этот конфиг одной строкой текста. Вставьте его другу." },
            { "Saves your current config under this name.", "Сохраняет текущий конфиг под этим именем." },
            { "Delete", "Удалить" },
            { "The config Brarafen plays with, except sensitivity and keys.", "Конфиг, с которым играет Brarafen, кроме чувствительности и клавиш." },
            { "Defaults", "По умолчанию" },
            { "Every mod setting back to its default, except keys and outline colors. The game's own settings stay as they are.", "Все настройки модов к значениям по умолчанию, кроме клавиш и цветов обводки. Настройки самой игры не меняются." },
            { ": Enter again", ": ещё раз Enter" },
            { "No name given, nothing saved.", "Имя не задано, ничего не сохранено." },
            { "Overwrote ", "Перезаписан профиль " },
            { "Saved ", "Сохранён профиль " },
            { "Deleted ", "Удалён профиль " },
            { "Loaded ", "Загружен профиль " },
            { "Settings changed: ", "Изменено настроек: " },
            { " Undo load brings back what you had.", " Отмена загрузки вернёт прежнее." },
            { "Differences from the defaults: ", "Отличий от настроек по умолчанию: " },
            { "Copied. Paste it to a friend. They copy the line and use Import from clipboard.", "Скопировано. Отправьте строку другу. Он копирует её и нажимает «Импорт из буфера»." },
            { "Could not reach the clipboard: ", "Буфер обмена недоступен: " },
            { "No config on the clipboard. Copy the whole line, from MONOLITH: to the end.", "В буфере нет конфига. Скопируйте всю строку, от MONOLITH: до конца." },
            { "back to ", "назад: " },
            { "Back one page.", "На страницу назад." },
            { "Default: ", "По умолчанию: " },
            { "on", "вкл" },
            { "empty", "пусто" },
            { "(empty)", "(пусто)" },
            { "Nothing found.", "Ничего не найдено." },
            { "search: ", "поиск: " },
            { "press a key…", "нажмите клавишу…" },
            { "Did not work: ", "Не получилось: " },
            { "   or type one: RRGGBB", "   или введите: RRGGBB" },
            { "reset", "сброс" },
            { "Reset", "Сброс" },
            { "move", "выбор" },
            { "set", "изменить" },
            { "open", "открыть" },
            { "default", "сброс" },
            { "back", "назад" },
            { "close", "закрыть" },
            { "take", "выбрать" },
            { "cancel", "отмена" },
            { "hex value", "hex-код" },
            { "jump to a name", "переход по имени" },
            { "A-Z", "А-Я" },
            { "Key", "Клавиша" },
            { "press one", "нажмите" },
            { "ok", "ок" },
            { "delete", "стереть" },
            { "type", "текст" },
            { "to search", "для поиска" },
            { "leave search", "выйти из поиска" },
            { "Squared", "Прямые" },
            { "Rounded", "Скруглённые" },
            { "Spiked", "Острые" },
            { "Off", "Выкл" },
            { "Text", "Текст" },
            { "Bar", "Полоса" },
            { " is out. Close the game, then update it in ", " вышел. Закройте игру и обновите в " },
            { " is out. Click to get it on Thunderstore, and close the game before you install it.", " вышел. Нажмите, чтобы открыть Thunderstore, и устанавливайте при закрытой игре." },
            { "your mod manager", "ваш менеджер модов" },
            { "You hear each one in the list. Add yours: a sound file in plugins/MONOLITH/HitSounds.", "В списке каждый звук можно услышать. Свои звуки кладите в plugins/MONOLITH/HitSounds." },
            { "You hear each one in the list. Add yours: a sound file in plugins/MONOLITH/HeadHitSounds.", "В списке каждый звук можно услышать. Свои звуки кладите в plugins/MONOLITH/HeadHitSounds." },
            { "You hear each one in the list. Add yours: a sound file in plugins/MONOLITH/KillSounds.", "В списке каждый звук можно услышать. Свои звуки кладите в plugins/MONOLITH/KillSounds." },
            { "You hear each one in the list. Add yours: a sound file in plugins/MONOLITH/MeleeKillSounds.", "В списке каждый звук можно услышать. Свои звуки кладите в plugins/MONOLITH/MeleeKillSounds." },
        };

        /// <summary>English and Russian prefix pairs of numbered names: "Taunt 1", "key 3", "Weapon 2".</summary>
        static readonly string[] Numbered = { "Taunt ", "Насмешка ", "Weapon ", "Оружие ", "key ", "клавиша " };

        /// <summary>
        /// The bound setting, which stays null until Bind has run. Code that reads Pick.Value
        /// before then would throw, while T only reads Ru and is unaffected.
        /// </summary>
        internal static ConfigEntry<Language> Pick;
        /// <summary>
        /// A cached copy of whether Pick.Value is Russian, so T can test a plain bool on every
        /// call. It has to be set in two places, at Bind and in the change handler, or it would
        /// drift from the setting.
        /// </summary>
        internal static bool Ru;

        /// <summary>Binds the language setting and follows its changes.</summary>
        internal static void Bind(ConfigFile c)
        {
            // The system language only decides the default. BepInEx's Bind returns the value
            // already stored in the config file when there is one, so the player's earlier choice
            // wins over the system language.
            Language def = Application.systemLanguage == SystemLanguage.Russian
                ? Language.Russian
                : Language.English;
            // The description is written in both languages because BepInEx shows it in the config
            // file and in config editors, whichever language is active.
            Pick = c.Bind("Menu", "Language", def, "The language of the MONOLITH menu. / Язык меню MONOLITH.");
            // Ru is set here directly because SettingChanged only fires on later changes, not for
            // the value read at bind time. Without this line a saved Russian setting would show an
            // English menu until the setting was changed.
            Ru = Pick.Value == Language.Russian;
            // The handler is added on each call and never removed, so Bind is expected to run
            // once. A second call would add a second handler.
            Pick.SettingChanged += delegate
            {
                // Ru is updated before Profiles.Refill runs, so any call to T made while refilling
                // already returns text in the newly chosen language.
                Ru = Pick.Value == Language.Russian;
                // Runs on every language change, including a switch back to the same language made
                // by editing the config file, since SettingChanged decides when it fires.
                Profiles.Refill();
            };
        }

        /// <summary>English in, the open language out. Strings not in the table stay as they are.</summary>
        internal static string T(string en)
        {
            // In English, or for null and empty input, the input comes back as it is, so null
            // stays null and never reaches the table lookup, which would throw on a null key.
            if (!Ru || string.IsNullOrEmpty(en)) return en;
            // The exact match comes first, so a string listed in full, such as "  Max FPS" with
            // its two spaces, uses its own entry before the space and number rules below are
            // tried.
            if (Table.TryGetValue(en, out string ru)) return ru;

            // Leading spaces are kept and the rest is looked up.
            int lead = 0;
            while (lead < en.Length && en[lead] == ' ') lead++;
            // Only plain spaces are counted, not tabs, and trailing spaces are not trimmed. For
            // example, "   Hide FPS" gives lead = 3, looks up "Hide FPS" and returns "   Скрыть
            // FPS". The check lead < en.Length skips a string made only of spaces, which would
            // otherwise look up an empty key. A miss here falls through to the numbered rule, but
            // with the spaces still in place, so "  Taunt 1" is never matched there.
            if (lead > 0 && lead < en.Length && Table.TryGetValue(en.Substring(lead), out ru))
                return en.Substring(0, lead) + ru;

            // Numbered is read in pairs: the English prefix sits at the even index i and its
            // Russian prefix at i + 1. The array therefore needs an even length, and only the
            // English prefixes are ever tested against the input.
            for (int i = 0; i < Numbered.Length; i += 2)
            {
                // All three conditions must hold. The string must be longer than the prefix, start
                // with it exactly (case-sensitive), and end in a digit. For example, "Taunt 12"
                // gives "Насмешка 12" and "key 3" gives "клавиша 3". Only the last character is
                // checked, so "Weapon x2" would still become "Оружие x2". "Weapon" alone is
                // shorter than the prefix "Weapon " and is handled by its table entry instead.
                if (en.Length > Numbered[i].Length
                    && en.StartsWith(Numbered[i], StringComparison.Ordinal)
                    && char.IsDigit(en[en.Length - 1]))
                    return Numbered[i + 1] + en.Substring(Numbered[i].Length);
            }
            // Anything the three steps do not match is returned unchanged, in Russian mode as
            // well, so strings added to the menu without a table entry simply show in English.
            return en;   // not a menu string, eg. a keybind name or a sound file.
        }

        /// <summary>"4 configs" in English; in Russian the translated label followed by the number.</summary>
        internal static string Count(int n, string one, string many, string colon)
        {
            // English uses the number followed by one of two given suffixes, with one only for
            // exactly 1, and many for 0, negative numbers and everything else. For example,
            // Count(3, " weapon", " weapons", "weapons: ") gives "3 weapons", and Count(1, ...)
            // gives "1 weapon".
            if (!Ru)
                return n.ToString() + (n == 1 ? one : many);
            // Russian ignores one and many and puts the translated label before the number, which
            // avoids choosing between Russian plural forms. The same call with 3 gives "оружий:
            // 3". Only colon goes through T, so it should be a table key such as "weapons: ", or
            // it will show in English.
            return T(colon) + n.ToString();
        }
    }
}
