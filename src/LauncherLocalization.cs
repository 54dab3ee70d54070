/*
 * Translates launcher interface text between Russian, which serves as the dictionary key, and
 * three other languages stored with each key. It also keeps the chosen language in a small text
 * file under the user's local application data. Load reads that file and falls back to Russian,
 * Save writes it, and both ignore I/O failures. Translate accepts either Russian or text already
 * in one of the other languages. FindRussian maps an exact string back to its Russian key; when
 * that fails, TryMatchPattern turns entries with {n} placeholders into regular expressions, so
 * formatted text can be rebuilt in the target language with the same arguments. Text that matches
 * nothing is returned unchanged.
 */
using System.Text.RegularExpressions;

namespace SysaNia;

/// <summary>
/// Небольшая локализация лаунчера без внешнего фреймворка. Русская версия является
/// исходной и используется как стабильный ключ перевода.
/// </summary>
internal static class LauncherLocalization
{
    /// <summary>
    /// Computed once, when the class is first touched. Load treats a missing file as "no
    /// preference", and Save creates the FOX\Launcher folders on demand, so nothing has to exist
    /// beforehand.
    /// </summary>
    private static readonly string PreferencePath = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "FOX", "Launcher", "language.txt");

    /// <summary>
    /// Each key is the Russian text. Each array holds exactly three entries, visibly Belarusian,
    /// Ukrainian and English in that order. Translate indexes them by (int)language - 1, and its
    /// pattern loop walks indices 0..3, so a new entry needs all three. The comparer is ordinal, so
    /// case and exact spacing matter: "●  STEAM ONLINE" with two spaces only matches text with two
    /// spaces. Keys containing {n} are format templates and also serve as match patterns for text
    /// that was already formatted.
    /// </summary>
    private static readonly Dictionary<string, string[]> Strings = new(StringComparer.Ordinal)
    {
        ["ГЛАВНАЯ"] = new[] { "ГЛАЎНАЯ", "ГОЛОВНА", "HOME" },
        ["ДРУГИЕ СЕРВЕРЫ"] = new[] { "ІНШЫЯ СЕРВЕРЫ", "ІНШІ СЕРВЕРИ", "MORE SERVERS" },
        ["ОСНОВНОЙ"] = new[] { "АСНОЎНЫ", "ОСНОВНИЙ", "MAIN" },
        ["ВЫБЕРИ СЕРВЕР"] = new[] { "ВЫБЕРЫ СЕРВЕР", "ОБЕРИ СЕРВЕР", "CHOOSE A SERVER" },
        ["Подключение к игровым серверам FOX"] = new[] {
            "Падключэнне да гульнявых сервераў FOX",
            "Підключення до ігрових серверів FOX",
            "Connect to FOX game servers" },
        ["Дополнительных серверов пока нет."] = new[] {
            "Дадатковых сервераў пакуль няма.",
            "Додаткових серверів поки немає.",
            "No extra servers yet." },
        ["ГРУППА ↗"] = new[] { "ГРУПА ↗", "ГРУПА ↗", "GROUP ↗" },
        ["Группа"] = new[] { "Група", "Група", "Group" },
        ["Скачать и установить обновление?"] = new[] {
            "Спампаваць і ўсталяваць абнаўленне?",
            "Завантажити й установити оновлення?",
            "Download and install the update?" },
        ["Проверяем версию…"] = new[] { "Правяраем версію…", "Перевіряємо версію…", "Checking version…" },
        ["COMMUNITY LAUNCHER"] = new[] { "ЛАЎНЧАР СУПОЛЬНАСЦІ", "ЛАУНЧЕР СПІЛЬНОТИ", "COMMUNITY LAUNCHER" },
        ["НОВОСТИ ↻"] = new[] { "НАВІНЫ ↻", "НОВИНИ ↻", "NEWS ↻" },
        ["ПОДДЕРЖКА ↗"] = new[] { "ПАДТРЫМКА ↗", "ПІДТРИМКА ↗", "SUPPORT ↗" },
        ["ИГРОВОЙ КЛИЕНТ"] = new[] { "ГУЛЬНЁВЫ КЛІЕНТ", "ІГРОВИЙ КЛІЄНТ", "GAME CLIENT" },
        ["СОЗДАТЬ ЯРЛЫК"] = new[] { "СТВАРЫЦЬ ЯРЛЫК", "СТВОРИТИ ЯРЛИК", "CREATE SHORTCUT" },
        ["ПРОВЕРИТЬ ОБНОВЛЕНИЯ"] = new[] { "ПРАВЕРЫЦЬ АБНАЎЛЕННІ", "ПЕРЕВІРИТИ ОНОВЛЕННЯ", "CHECK UPDATES" },
        ["Ожидаем проверки обновления…"] = new[] {
            "Чакаем праверкі абнаўлення…",
            "Очікуємо перевірки оновлення…",
            "Waiting for update check…" },
        ["СЕРВЕРЫ FOX"] = new[] { "СЕРВЕРЫ FOX", "СЕРВЕРИ FOX", "FOX SERVERS" },
        ["Основной мир\nAIM Training / Combat\n133 Devblog"] = new[] {
            "Асноўны свет\nAIM Training / Combat\n133 Devblog",
            "Основний світ\nAIM Training / Combat\n133 Devblog",
            "Main world\nAIM Training / Combat\n133 Devblog" },
        ["СКАЧАТЬ ЧЕКЕР"] = new[] { "СПАМПАВАЦЬ ЧЭКЕР", "ЗАВАНТАЖИТИ ЧЕКЕР", "DOWNLOAD CHECKER" },
        ["ОТКРЫТЫЙ ТЕСТ  •  266 ДЕВБЛОГ"] = new[] {
            "АДКРЫТЫ ТЭСТ  •  266 DEVblog",
            "ВІДКРИТИЙ ТЕСТ  •  266 DEVblog",
            "OPEN TEST  •  266 DEVBLOG" },
        ["Выбирай свой сервер. Присоединяйся к FOX."] = new[] {
            "Абірай свой сервер. Далучайся да FOX.",
            "Обирай свій сервер. Приєднуйся до FOX.",
            "Choose your server. Join FOX." },
        ["ОСНОВНОЙ СЕРВЕР"] = new[] { "АСНОЎНЫ СЕРВЕР", "ОСНОВНИЙ СЕРВЕР", "MAIN SERVER" },
        ["ТРЕНИРОВКА И КОМБАТ"] = new[] { "ТРЭНІРОЎКА І КАМБАТ", "ТРЕНУВАННЯ І БІЙ", "TRAINING & COMBAT" },
        ["ИГРАТЬ НА FOX RUST"] = new[] { "ГУЛЬНУЦЬ НА FOX RUST", "ГРАТИ НА FOX RUST", "PLAY FOX RUST" },
        ["КОННЕКТ • AIM TRAINING"] = new[] { "ПАДКЛЮЧЫЦЦА • AIM TRAINING", "ПІДКЛЮЧИТИСЯ • AIM TRAINING", "JOIN AIM TRAINING" },
        ["КОПИРОВАТЬ IP"] = new[] { "КАПІЯВАЦЬ IP", "КОПІЮВАТИ IP", "COPY IP" },
        ["ОТДЕЛЬНАЯ ПАПКА ИГРЫ"] = new[] { "АСОБНАЯ ПАПКА ГУЛЬНІ", "ОКРЕМА ТЕКА ГРИ", "SEPARATE GAME FOLDER" },
        ["ВЫБРАТЬ ПАПКУ"] = new[] { "АБРАЦЬ ПАПКУ", "ОБРАТИ ТЕКУ", "CHOOSE FOLDER" },
        ["Игровые серверы"] = new[] { "Гульнявыя серверы", "Ігрові сервери", "Game servers" },
        ["Выберите сервер и нажмите «Играть»"] = new[] {
            "Выберыце сервер і націсніце «Гуляць»",
            "Виберіть сервер і натисніть «Грати»",
            "Choose a server and select Play" },
        ["Основной"] = new[] { "Асноўны", "Основний", "Main" },
        ["Отдельный игровой клиент"] = new[] { "Асобны гульнявы кліент", "Окремий ігровий клієнт", "Separate game client" },
        ["Сервер партнёров"] = new[] { "Сервер партнёраў", "Сервер партнерів", "Partner server" },
        ["Группа ↗"] = new[] { "Група ↗", "Група ↗", "Group ↗" },
        ["Папка"] = new[] { "Папка", "Тека", "Folder" },
        ["Играть"] = new[] { "Гуляць", "Грати", "Play" },
        ["Проверка…"] = new[] { "Праверка…", "Перевірка…", "Checking…" },
        ["● Нет ответа"] = new[] { "● Няма адказу", "● Немає відповіді", "● No reply" },
        ["● В сети {0}/{1}"] = new[] { "● Анлайн {0}/{1}", "● Онлайн {0}/{1}", "● Online {0}/{1}" },
        ["Нужна папка"] = new[] { "Патрэбна папка", "Потрібна тека", "Set folder" },
        ["Поддержка ↗"] = new[] { "Падтрымка ↗", "Підтримка ↗", "Support ↗" },
        ["Главная"] = new[] { "Галоўная", "Головна", "Home" },
        ["Серверы"] = new[] { "Серверы", "Сервери", "Servers" },
        ["Античит"] = new[] { "Антычыт", "Античіт", "Anti-cheat" },
        ["Мой аккаунт"] = new[] { "Мой акаўнт", "Мій акаунт", "My account" },
        ["Новости проекта"] = new[] { "Навіны праекта", "Новини проєкту", "Project news" },
        ["Настройки"] = new[] { "Налады", "Налаштування", "Settings" },
        ["Политика"] = new[] { "Палітыка", "Політика", "Privacy" },
        ["Поддержка"] = new[] { "Падтрымка", "Підтримка", "Support" },
        ["АКТУАЛЬНАЯ ИНФОРМАЦИЯ"] = new[] { "АКТУАЛЬНАЯ ІНФАРМАЦЫЯ", "АКТУАЛЬНА ІНФОРМАЦІЯ", "LATEST INFORMATION" },
        ["ИГРАТЬ"] = new[] { "ГУЛЬНЯЦЬ", "ГРАТИ", "PLAY" },
        ["Проверка: приложение Steam на этом ПК"] = new[] {
            "Праверка: Steam на гэтым ПК",
            "Перевірка: Steam на цьому ПК",
            "Checking Steam on this PC" },
        ["● АНТИЧИТ: ОЖИДАЕТ ЗАПУСКА ИГРЫ"] = new[] {
            "● АНТЫЧЫТ: ЧАКАЕ ЗАПУСКУ ГУЛЬНІ",
            "● АНТИЧИТ: ОЧІКУЄ ЗАПУСКУ ГРИ",
            "● ANTICHEAT: WAITING FOR GAME" },
        ["АККАУНТ STEAM  •  SteamID64"] = new[] {
            "УЛІКОВЫ ЗАПІС STEAM  •  SteamID64",
            "ОБЛІКОВИЙ ЗАПИС STEAM  •  SteamID64",
            "STEAM ACCOUNT  •  SteamID64" },
        ["КОПИРОВАТЬ ID"] = new[] { "КАПІЯВАЦЬ ID", "КОПІЮВАТИ ID", "COPY ID" },
        ["НОВОСТИ И ВАЙПЫ"] = new[] { "НАВІНЫ І ВАЙПЫ", "НОВИНИ ТА ВАЙПИ", "NEWS & WIPES" },
        ["ОБНОВИТЬ ↻"] = new[] { "АБНАВІЦЬ ↻", "ОНОВИТИ ↻", "REFRESH ↻" },
        ["●  АКТУАЛЬНАЯ ИНФОРМАЦИЯ"] = new[] { "●  АКТУАЛЬНАЯ ІНФАРМАЦЫЯ", "●  АКТУАЛЬНА ІНФОРМАЦІЯ", "●  LATEST INFORMATION" },
        ["ПОДРОБНЕЕ  ↗"] = new[] { "ПАДРАБЯЗНЕЙ  ↗", "ДЕТАЛЬНІШЕ  ↗", "MORE DETAILS  ↗" },
        ["ДРУГИЕ ОБЪЯВЛЕНИЯ"] = new[] { "ІНШЫЯ АБ'ЯВЫ", "ІНШІ ОГОЛОШЕННЯ", "OTHER ANNOUNCEMENTS" },
        ["НОВОСТИ ПРОЕКТА"] = new[] { "НАВІНЫ ПРАЕКТА", "НОВИНИ ПРОЄКТУ", "PROJECT NEWS" },
        ["Объявления с сайта FOX RUST"] = new[] {
            "Аб'явы з сайта FOX RUST",
            "Оголошення із сайту FOX RUST",
            "FOX RUST website announcements" },
        ["Здесь будут отображаться новости, технические работы и вайпы."] = new[] {
            "Тут будуць паказвацца навіны, тэхнічныя працы і вайпы.",
            "Тут відображатимуться новини, технічні роботи та вайпи.",
            "News, maintenance notices and wipes will appear here." },
        ["●  FOX NETWORK • ЛОКАЛЬНАЯ ИНФОРМАЦИЯ"] = new[] {
            "●  FOX NETWORK • ЛАКАЛЬНАЯ ІНФАРМАЦЫЯ",
            "●  FOX NETWORK • ЛОКАЛЬНА ІНФОРМАЦІЯ",
            "●  FOX NETWORK • LOCAL INFORMATION" },
        ["Нет новых объявлений."] = new[] { "Няма новых аб'яў.", "Немає нових оголошень.", "No new announcements." },
        ["НОВОСТЬ"] = new[] { "НАВІНА", "НОВИНА", "NEWS" },
        ["ОБЪЯВЛЕНИЕ"] = new[] { "АБ'ЯВА", "ОГОЛОШЕННЯ", "ANNOUNCEMENT" },
        ["ТЕХНИЧЕСКИЕ РАБОТЫ"] = new[] { "ТЭХНІЧНЫЯ ПРАЦЫ", "ТЕХНІЧНІ РОБОТИ", "MAINTENANCE" },
        ["Новость"] = new[] { "Навіна", "Новина", "News" },
        ["Загружаем публикации из Telegram…"] = new[] {
            "Загружаем допісы з Telegram…",
            "Завантажуємо дописи з Telegram…",
            "Loading Telegram posts…" },
        ["Клиент найден  •  Steam обновляется автоматически  •  Выберите FOX RUST, AIM Training или 133 Devblog"] = new[] {
            "Кліент знойдзены  •  Steam абнаўляецца аўтаматычна  •  Абярыце сервер FOX RUST",
            "Клієнт знайдено  •  Steam оновлюється автоматично  •  Оберіть сервер FOX RUST",
            "Client found  •  Steam updates automatically  •  Select a FOX RUST server" },
        ["Положите SysaNia.exe рядом с RustClient.exe"] = new[] {
            "Змясціце SysaNia.exe побач з RustClient.exe",
            "Розмістіть SysaNia.exe поруч із RustClient.exe",
            "Place SysaNia.exe next to RustClient.exe" },
        ["◌ ПРОВЕРЯЕМ СЕРВЕР…"] = new[] { "◌ ПРАВЯРАЕМ СЕРВЕР…", "◌ ПЕРЕВІРЯЄМО СЕРВЕР…", "◌ CHECKING SERVER…" },
        ["● НЕТ ОТВЕТА QUERY"] = new[] { "● НЯМА АДКАЗУ QUERY", "● НЕМАЄ ВІДПОВІДІ QUERY", "● QUERY NOT RESPONDING" },
        ["Не получен ответ от query-порта сервера."] = new[] {
            "Няма адказу ад query-порта сервера.",
            "Не отримано відповіді від query-порту сервера.",
            "No response from the server query port." },
        ["● В СЕТИ  •  {0}/{1}"] = new[] { "● АНЛАЙН  •  {0}/{1}", "● ОНЛАЙН  •  {0}/{1}", "● ONLINE  •  {0}/{1}" },
        ["●  STEAM ONLINE"] = new[] { "●  STEAM АНЛАЙН", "●  STEAM ОНЛАЙН", "●  STEAM ONLINE" },
        ["●  STEAM OFFLINE"] = new[] { "●  STEAM НЕ Ў СЕТЦЫ", "●  STEAM ОФЛАЙН", "●  STEAM OFFLINE" },
        ["Не найден"] = new[] { "Не знойдзены", "Не знайдено", "Not found" },
        ["Аккаунт: {0}  •  SteamID64"] = new[] {
            "Уліковы запіс: {0}  •  SteamID64",
            "Обліковий запис: {0}  •  SteamID64",
            "Account: {0}  •  SteamID64" },
        ["SteamID64 последнего выбранного аккаунта"] = new[] {
            "SteamID64 апошняга абранага ўліковага запісу",
            "SteamID64 останнього вибраного облікового запису",
            "SteamID64 of the last selected account" },
        ["Выберите FOX RUST, AIM Training или 133 Devblog."] = new[] {
            "Абярыце FOX RUST, AIM Training або 133 Devblog.",
            "Оберіть FOX RUST, AIM Training або 133 Devblog.",
            "Select FOX RUST, AIM Training, or 133 Devblog." },
        ["ПРОВЕРКА…"] = new[] { "ПРАВЕРКА…", "ПЕРЕВІРКА…", "CHECKING…" },
        ["АКТУАЛЬНАЯ ВЕРСИЯ"] = new[] { "АКТУАЛЬНАЯ ВЕРСІЯ", "АКТУАЛЬНА ВЕРСІЯ", "UP TO DATE" },
        ["НУЖНО ОБНОВИТЬ"] = new[] { "ТРЭБА АБНАВІЦЬ", "ПОТРІБНО ОНОВИТИ", "UPDATE AVAILABLE" },
        ["ПОВТОРИТЬ ПРОВЕРКУ"] = new[] { "ПАЎТАРЫЦЬ ПРАВЕРКУ", "ПОВТОРИТИ ПЕРЕВІРКУ", "RETRY CHECK" },
        ["Установлена: v{0}\nПроверяем обновления…"] = new[] {
            "Усталявана: v{0}\nПравяраем абнаўленні…",
            "Встановлено: v{0}\nПеревіряємо оновлення…",
            "Installed: v{0}\nChecking for updates…" },
        ["Установлена: v{0}\nУ вас актуальная версия"] = new[] {
            "Усталявана: v{0}\nУ вас актуальная версія",
            "Встановлено: v{0}\nУ вас актуальна версія",
            "Installed: v{0}\nYou are up to date" },
        ["Установлена: v{0}\nНужно обновить до v{1}"] = new[] {
            "Усталявана: v{0}\nТрэба абнавіць да v{1}",
            "Встановлено: v{0}\nПотрібно оновити до v{1}",
            "Installed: v{0}\nUpdate to v{1}" },
        ["Установлена: v{0}\nНе удалось проверить обновления"] = new[] {
            "Усталявана: v{0}\nНе ўдалося праверыць абнаўленні",
            "Встановлено: v{0}\nНе вдалося перевірити оновлення",
            "Installed: v{0}\nCould not check for updates" },
        ["КОНСОЛЬ ОБНОВЛЕНИЯ"] = new[] { "КАНСОЛЬ АБНАЎЛЕННЯЎ", "КОНСОЛЬ ОНОВЛЕНЬ", "UPDATE CONSOLE" },
        ["Папка игры не выбрана"] = new[] { "Папка гульні не абраная", "Теку гри не вибрано", "Game folder not selected" },
        ["Папка игры для 133 Devblog сохранена."] = new[] {
            "Папка гульні для 133 Devblog захаваная.",
            "Теку гри для 133 Devblog збережено.",
            "133 Devblog game folder saved." },
        ["SteamID64 скопирован в буфер обмена."] = new[] {
            "SteamID64 скапіяваны ў буфер абмену.",
            "SteamID64 скопійовано до буфера обміну.",
            "SteamID64 copied to clipboard." },
        ["SteamID64 пока не найден — запустите Steam и подождите несколько секунд."] = new[] {
            "SteamID64 пакуль не знойдзены — запусціце Steam і пачакайце некалькі секунд.",
            "SteamID64 поки не знайдено — запустіть Steam і зачекайте кілька секунд.",
            "SteamID64 not found yet — open Steam and wait a few seconds." },
        ["IP сервера {0} скопирован в буфер обмена."] = new[] {
            "IP сервера {0} скапіяваны ў буфер абмену.",
            "IP сервера {0} скопійовано до буфера обміну.",
            "Server IP {0} copied to clipboard." },
        ["Ярлык FOX RUST создан на рабочем столе."] = new[] {
            "Ярлык FOX RUST створаны на працоўным стале.",
            "Ярлик FOX RUST створено на робочому столі.",
            "FOX RUST shortcut created on the desktop." },
        ["Запуск отменён в окне контроля учётных записей Windows."] = new[] {
            "Запуск скасаваны ў акне кантролю ўліковых запісаў Windows.",
            "Запуск скасовано у вікні контролю облікових записів Windows.",
            "Launch cancelled in Windows User Account Control." },
        ["ЛАУНЧЕР  v{0}"] = new[] { "ЛАЎНЧАР  v{0}", "ЛАУНЧЕР  v{0}", "LAUNCHER  v{0}" },
        ["Проверяем обновления лаунчера…"] = new[] {
            "Правяраем абнаўленні лаўнчара…",
            "Перевіряємо оновлення лаунчера…",
            "Checking launcher updates…" },
        ["Установлена последняя версия лаунчера."] = new[] {
            "Усталяваная апошняя версія лаўнчара.",
            "Встановлено останню версію лаунчера.",
            "The latest launcher version is installed." },
        ["Скачиваем обновление лаунчера…"] = new[] {
            "Спампоўваем абнаўленне лаўнчара…",
            "Завантажуємо оновлення лаунчера…",
            "Downloading launcher update…" },
        ["Обновление проверено. Перезапускаем лаунчер…"] = new[] {
            "Абнаўленне праверана. Перазапускаем лаўнчар…",
            "Оновлення перевірено. Перезапускаємо лаунчер…",
            "Update verified. Restarting launcher…" },
        ["Проверка SHA-256…"] = new[] { "Праверка SHA-256…", "Перевірка SHA-256…", "Checking SHA-256…" },
        ["Обновление не установлено"] = new[] {
            "Абнаўленне не ўсталявана", "Оновлення не встановлено", "Update was not installed" },
        ["Загрузка чекера…"] = new[] { "Спампоўванне чэкера…", "Завантаження чекера…", "Downloading checker…" },
        ["Проверка чекера…"] = new[] { "Праверка чэкера…", "Перевірка чекера…", "Verifying checker…" },
        ["Чекер: {0}%"] = new[] { "Чэкер: {0}%", "Чекер: {0}%", "Checker: {0}%" },
        ["Скачивание: {0}%"] = new[] { "Спампоўванне: {0}%", "Завантаження: {0}%", "Downloading: {0}%" },
        ["Скачать FOX Rust Checker с сервера обновлений FOX"] = new[] {
            "Спампаваць FOX Rust Checker з сервера абнаўленняў FOX",
            "Завантажити FOX Rust Checker із сервера оновлень FOX",
            "Download FOX Rust Checker from FOX update server" },
        ["Не выбран"] = new[] { "Не абраны", "Не вибрано", "Not selected" },
        ["Выберите папку клиента Rust для 133 Devblog (в ней должен быть RustClient.exe)"] = new[] {
            "Абярыце папку кліента Rust для 133 Devblog (у ёй мусіць быць RustClient.exe)",
            "Оберіть теку клієнта Rust для 133 Devblog (у ній має бути RustClient.exe)",
            "Select the Rust client folder for 133 Devblog (must contain RustClient.exe)" },
        ["В выбранной папке не найден RustClient.exe. Выбери корневую папку игры."] = new[] {
            "У абранай папцы няма RustClient.exe. Абярыце каранёвую папку гульні.",
            "У вибраній теці не знайдено RustClient.exe. Оберіть кореневу теку гри.",
            "RustClient.exe was not found in that folder. Select the game root folder." },
        ["В папке лаунчера не найден RustClient.exe.\n\nПоложите SysaNia.exe рядом с RustClient.exe."] = new[] {
            "У папцы лаўнчара няма RustClient.exe.\n\nЗмясціце SysaNia.exe побач з RustClient.exe.",
            "У теці лаунчера не знайдено RustClient.exe.\n\nРозмістіть SysaNia.exe поруч із RustClient.exe.",
            "RustClient.exe was not found in the launcher folder.\n\nPlace SysaNia.exe next to RustClient.exe." },
        ["В выбранной папке не найден RustClient.exe.\n\nВыберите корневую папку клиента 133 Devblog."] = new[] {
            "У абранай папцы няма RustClient.exe.\n\nАбярыце каранёвую папку кліента 133 Devblog.",
            "У вибраній теці не знайдено RustClient.exe.\n\nОберіть кореневу теку клієнта 133 Devblog.",
            "RustClient.exe was not found in that folder.\n\nSelect the 133 Devblog client root folder." },
        ["FOX RUST — клиент не найден"] = new[] {
            "FOX RUST — кліент не знойдзены", "FOX RUST — клієнт не знайдено", "FOX RUST — client not found" },
        ["FOX RUST • 133 Devblog"] = new[] { "FOX RUST • 133 Devblog", "FOX RUST • 133 Devblog", "FOX RUST • 133 Devblog" },
        ["FOX RUST Launcher • v{0}"] = new[] { "FOX RUST Launcher • v{0}", "FOX RUST Launcher • v{0}", "FOX RUST Launcher • v{0}" },
        ["Проверка Steam при запуске лаунчера"] = new[] {
            "Праверка Steam пры запуску лаўнчара",
            "Перевірка Steam під час запуску лаунчера",
            "Steam check on launcher startup" },
        ["FOX RUST  •  Выберите основной сервер или AIM Training."] = new[] {
            "FOX RUST  •  Абярыце асноўны сервер або AIM Training.",
            "FOX RUST  •  Оберіть основний сервер або AIM Training.",
            "FOX RUST  •  Select the main server or AIM Training." },
        ["Rust ещё запущен. Закрыть игру вместе с лаунчером?"] = new[] {
            "Rust яшчэ працуе. Закрыць гульню разам з лаўнчарам?",
            "Rust ще запущено. Закрити гру разом із лаунчером?",
            "Rust is still running. Close the game with the launcher?" },
        ["FOX RUST — игра запущена"] = new[] {
            "FOX RUST — гульня запушчаная", "FOX RUST — гру запущено", "FOX RUST — game is running" },
        ["Игра: {0}"] = new[] { "Гульня: {0}", "Гра: {0}", "Game: {0}" },
        ["● АНТИЧИТ: ОЖИДАЕТ СОГЛАСИЯ В ИГРЕ"] = new[] {
            "● АНТЫЧЫТ: ЧАКАЕ ЗГОДЫ Ў ГУЛЬНІ",
            "● АНТИЧИТ: ОЧІКУЄ ЗГОДИ У ГРІ",
            "● ANTICHEAT: WAITING FOR IN-GAME CONSENT" },
        ["● АНТИЧИТ: STEAMID НЕ НАЙДЕН"] = new[] {
            "● АНТЫЧЫТ: STEAMID НЕ ЗНОЙДЗЕНЫ",
            "● АНТИЧИТ: STEAMID НЕ ЗНАЙДЕНО",
            "● ANTICHEAT: STEAMID NOT FOUND" },
        ["● АНТИЧИТ: ЖДЁТ ВХОДА И СОГЛАСИЯ"] = new[] {
            "● АНТЫЧЫТ: ЧАКАЕ ЎВАХОДУ І ЗГОДЫ",
            "● АНТИЧИТ: ЧЕКАЄ ВХОДУ ТА ЗГОДИ",
            "● ANTICHEAT: WAITING FOR SIGN-IN AND CONSENT" },
        ["● АНТИЧИТ АКТИВЕН • ПРОЦЕССОВ: {0}"] = new[] {
            "● АНТЫЧЫТ АКТЫЎНЫ • ПРАЦЭСАЎ: {0}",
            "● АНТИЧИТ АКТИВНИЙ • ПРОЦЕСІВ: {0}",
            "● ANTICHEAT ACTIVE • PROCESSES: {0}" },
        ["● АНТИЧИТ АКТИВЕН • ПРОВЕРКА ПРОЦЕССОВ"] = new[] {
            "● АНТЫЧЫТ АКТЫЎНЫ • ПРАВЕРКА ПРАЦЭСАЎ",
            "● АНТИЧИТ АКТИВНИЙ • ПЕРЕВІРКА ПРОЦЕСІВ",
            "● ANTICHEAT ACTIVE • PROCESS MONITORING" },
        ["● АНТИЧИТ АКТИВЕН • СНИМКИ ПО ЗАПРОСУ"] = new[] {
            "● АНТЫЧЫТ АКТЫЎНЫ • ЗДЫМКІ ПА ЗАПЫЦЕ",
            "● АНТИЧИТ АКТИВНИЙ • ЗНІМКИ НА ЗАПИТ",
            "● ANTICHEAT ACTIVE • SCREENSHOTS ON REQUEST" },
        ["● АНТИЧИТ АКТИВЕН"] = new[] {
            "● АНТЫЧЫТ АКТЫЎНЫ", "● АНТИЧИТ АКТИВНИЙ", "● ANTICHEAT ACTIVE" },
        ["● FOX ID В СПИСКЕ БЛОКИРОВКИ • ПРОВЕРКА СЕРВЕРОМ"] = new[] {
            "● FOX ID У СПІСЕ БЛАКІРОЎКІ • ПРАВЕРКА СЕРВЕРАМ",
            "● FOX ID У СПИСКУ БЛОКУВАННЯ • ПЕРЕВІРКА СЕРВЕРОМ",
            "● FOX INSTALL ID BLOCKED • SERVER CHECK" },
        ["● FOX ID УСТАНОВКИ ПЕРЕДАН ПО СОГЛАСИЮ"] = new[] {
            "● FOX ID УСТАНОЎКІ ПЕРАДАНЫ ЗА ЗГОДАЙ",
            "● FOX ID ВСТАНОВЛЕННЯ ПЕРЕДАНО ЗА ЗГОДОЮ",
            "● FOX INSTALL ID SHARED WITH CONSENT" },
        ["● АНТИЧИТ: ОТЧЁТ НЕ ПРИНЯТ, ПОВТОР"] = new[] {
            "● АНТЫЧЫТ: СПРАВАЗДАЧА НЕ ПРЫНЯТАЯ, ПАЎТОР",
            "● АНТИЧИТ: ЗВІТ НЕ ПРИЙНЯТО, ПОВТОР",
            "● ANTICHEAT: REPORT REJECTED, RETRYING" },
        ["● АНТИЧИТ: ОТПРАВЛЯЮ СОГЛАСОВАННЫЙ СНИМОК…"] = new[] {
            "● АНТЫЧЫТ: АДПРАЎЛЯЮ ЗДЫМАК ПА ЗГОДЗЕ…",
            "● АНТИЧИТ: НАДСИЛАЮ ЗНІМОК ЗА ЗГОДОЮ…",
            "● ANTICHEAT: SENDING CONSENTED SCREENSHOT…" },
        ["● АНТИЧИТ: СНИМОК ОТПРАВЛЕН НА ПАНЕЛЬ"] = new[] {
            "● АНТЫЧЫТ: ЗДЫМАК АДПРАЎЛЕНЫ НА ПАНЭЛЬ",
            "● АНТИЧИТ: ЗНІМОК НАДІСЛАНО ДО ПАНЕЛІ",
            "● ANTICHEAT: SCREENSHOT SENT TO PANEL" },
        ["● АНТИЧИТ: ЗАПРОС СНИМКА ОТКЛОНЁН"] = new[] {
            "● АНТЫЧЫТ: ЗАПЫТ ЗДЫМКА АДХІЛЕНЫ",
            "● АНТИЧИТ: ЗАПИТ ЗНІМКА ВІДХИЛЕНО",
            "● ANTICHEAT: SCREENSHOT REQUEST DECLINED" },
        ["● АНТИЧИТ: НЕТ СВЯЗИ С ПАНЕЛЬЮ"] = new[] {
            "● АНТЫЧЫТ: НЯМА СУВЯЗІ З ПАНЭЛЛЮ",
            "● АНТИЧИТ: НЕМАЄ ЗВ'ЯЗКУ З ПАНЕЛЛЮ",
            "● ANTICHEAT: PANEL CONNECTION LOST" },
        ["● АНТИЧИТ: ИГРА ЗАКРЫТА"] = new[] {
            "● АНТЫЧЫТ: ГУЛЬНЯ ЗАКРЫТАЯ", "● АНТИЧИТ: ГРУ ЗАКРИТО", "● ANTICHEAT: GAME CLOSED" },
    };

    /// <summary>
    /// Returns the language last written by Save, or Russian when there is none. The file text is
    /// trimmed and parsed with ignoreCase set to true, so a trailing newline or different letter
    /// case still parses.
    /// </summary>
    public static LauncherLanguage Load()
    {
        // Any read failure, such as a locked file or denied access, is swallowed so that a bad
        // preference file can never stop the launcher from starting.
        try
        {
            if (System.IO.File.Exists(PreferencePath)
                && Enum.TryParse(System.IO.File.ReadAllText(PreferencePath).Trim(), true, out LauncherLanguage saved))
            {
                return saved;
            }
        }
        catch
        {
        }
        // Reached when the file is absent, unreadable, or holds text that does not parse as a
        // LauncherLanguage.
        return LauncherLanguage.Russian;
    }

    /// <summary>
    /// Writes the enum member's name, which is exactly the form Load parses back. Failures are
    /// ignored, so after a failed write the next Load sees either the previously saved value or,
    /// with no file, Russian.
    /// </summary>
    public static void Save(LauncherLanguage language)
    {
        try
        {
            // CreateDirectory builds every missing folder level and does nothing when the folder
            // already exists. The path always has a directory part here, so the null-forgiving
            // operator holds.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PreferencePath)!);
            // Overwrites the whole file, so only the latest choice is kept.
            System.IO.File.WriteAllText(PreferencePath, language.ToString());
        }
        catch
        {
        }
    }

    /// <summary>
    /// Works in three stages: an exact match through FindRussian, then a template search over
    /// placeholder entries, and finally the input returned as is. Because FindRussian also searches
    /// the translations, text already in another language can be converted. For example, "Settings"
    /// with Russian as the target resolves to the key "Настройки" and is returned by the Russian
    /// shortcut below.
    /// </summary>
    public static string Translate(string russian, LauncherLanguage language)
    {
        string? key = FindRussian(russian);
        // The template search runs only when no exact string matched. A literal template passed
        // unformatted, such as "● В сети {0}/{1}", takes the exact path instead and comes back as
        // the target template with its placeholders intact, ready for string.Format.
        if (key == null)
        {
            foreach (var pair in Strings)
            {
                // Only keys with a brace can be templates. All their translations are checked too,
                // because the key decides which pair is a pattern.
                if (!pair.Key.Contains('{')) continue;
                // Source 0 is the Russian key and sources 1..3 are the array entries, so formatted
                // text in any of the four languages is recognised. For example, "● Online 12/50"
                // fails against the key and the first two entries, then matches the English entry
                // "● Online {0}/{1}" with arguments ["12", "50"].
                for (var sourceIndex = 0; sourceIndex < 4; sourceIndex++)
                {
                    string source = sourceIndex == 0 ? pair.Key : pair.Value[sourceIndex - 1];
                    // The first pair and source that match return at once, so later pairs are
                    // never tried for this text.
                    if (TryMatchPattern(russian, source, out string[] matchedArguments))
                    {
                        // Russian selects the key, and the other languages' values 1..3 select the
                        // array entry. Values outside 0..3 would throw here.
                        string template = language == LauncherLanguage.Russian ? pair.Key : pair.Value[(int)language - 1];
                        // Each captured argument replaces its {n} in the target template.
                        // Continuing the example, ["12", "50"] applied to the Ukrainian entry "●
                        // Онлайн {0}/{1}" gives "● Онлайн 12/50". A placeholder number absent from
                        // the target template is simply not substituted.
                        for (var index = 0; index < matchedArguments.Length; index++)
                        {
                            template = template.Replace("{" + index + "}", matchedArguments[index]);
                        }
                        return template;
                    }
                }
            }
        }
        // Neither an exact nor a pattern match was found, so untranslated or dynamic strings pass
        // through untouched.
        if (key == null) return russian;
        // For Russian the key itself is the answer; this is what converts translated text back to
        // Russian.
        if (language == LauncherLanguage.Russian) return key;
        // FindRussian only returns keys taken from Strings, so this lookup finds the array; if it
        // did not, the input text would be returned.
        if (!Strings.TryGetValue(key, out string[]? translated)) return russian;
        int valueIndex = (int)language - 1;
        // For example, a language value of 3 gives index 2, the English entry. An index outside
        // the array returns the input text rather than throwing.
        return valueIndex >= 0 && valueIndex < translated.Length ? translated[valueIndex] : russian;
    }

    /// <summary>
    /// Tests whether text is an instance of candidate, where each {n} stands for any non-empty run
    /// of characters. On success, args holds the captured pieces with position n in slot n.
    /// </summary>
    private static bool TryMatchPattern(string text, string candidate, out string[] args)
    {
        // Collects the distinct placeholder numbers as strings; they are used only to find the
        // largest number and so size args.
        string[] placeholders = Regex.Matches(candidate, @"\{(\d+)\}").Cast<Match>()
            .Select(match => match.Groups[1].Value)
            .Distinct()
            .ToArray();
        // Regex.Escape makes the literal parts regex-safe and writes "{" as "\{" while leaving "}"
        // untouched, which is why the search pattern looks for "\{digits}". Each placeholder
        // becomes a lazy named group pN. For example, "Чекер: {0}%" becomes "Чекер:\ (?<p0>.+?)%".
        string expression = Regex.Replace(Regex.Escape(candidate), @"\\\{(\d+)\}",
            match => "(?<p" + match.Groups[1].Value + ">.+?)");
        // The anchors force the whole text to match, not just a fragment. Singleline lets "."
        // cross line breaks, so an argument may itself contain a newline. Because the groups are
        // lazy, "1/2/3" against "{0}/{1}" gives p0 = "1" and p1 = "2/3".
        Match result = Regex.Match(text, "^" + expression + "$", RegexOptions.Singleline);
        if (!result.Success)
        {
            // Translate ignores args on failure; the empty array only satisfies the out parameter.
            args = Array.Empty<string>();
            return false;
        }
        // Placeholders {"0", "1"} give highest 1 and a two-slot array. With no placeholders,
        // highest is -1, args is empty, and the match above was a plain equality test.
        int highest = placeholders.Length == 0 ? -1 : placeholders.Max(int.Parse);
        args = new string[highest + 1];
        for (var index = 0; index <= highest; index++)
        {
            // Reads each group by its generated name, so the slot order follows the placeholder
            // number rather than the position of the placeholder in the template.
            args[index] = result.Groups["p" + index].Value;
        }
        return true;
    }

    /// <summary>
    /// Maps text to its Russian key, or returns null when the text appears nowhere in the table.
    /// </summary>
    private static string? FindRussian(string text)
    {
        // A hashed lookup handles the common case of Russian input before any scan.
        if (Strings.ContainsKey(text)) return text;
        // A linear scan over every entry, done only when the text is not a key. When identical
        // text sits under several keys, the first pair found wins.
        foreach (var pair in Strings)
        {
            // The ordinal comparer keeps this consistent with the dictionary, so "SUPPORT ↗" and
            // "Support ↗" lead to different keys.
            if (pair.Value.Contains(text, StringComparer.Ordinal)) return pair.Key;
        }
        // Null tells Translate to try the placeholder templates before giving up.
        return null;
    }
}
