/*
 * Translates on-screen text between Russian, English and Ukrainian. The two dictionaries map
 * Russian text, which acts as the key, to English and Ukrainian; Translate first maps text in any
 * of the three languages back to its Russian key, then forward to CurrentLanguage, so text already
 * translated can be translated again after a language switch. Apply sets the shared
 * CurrentLanguage and walks a window's visual tree once it is loaded, rewriting window titles,
 * text blocks, string content of buttons and check boxes, and combo box items tagged with a
 * language code.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MilaTix
{
    public static class Localization
    {
        /// <summary>
        /// Keys are the Russian display texts as they appear in the UI, compared ordinally, so
        /// case, spacing and emoji must match character for character; a text with no key is left
        /// unchanged.
        /// </summary>
        private static readonly Dictionary<string, string> English = new(System.StringComparer.Ordinal)
        {
            ["НАСТРОЙКИ"] = "SETTINGS",
            ["Цвет фона (HEX):"] = "Background color (HEX):",
            ["Акцентный цвет (HEX):"] = "Accent color (HEX):",
            ["Цвет текста (HEX):"] = "Text color (HEX):",
            ["Включать звук у intro"] = "Enable intro sound",
            ["Размер окна:"] = "Window size:",
            ["Игровой никнейм:"] = "Nickname:",
            ["Путь к папке с DalveZo:"] = "DalveZo folder:",
            ["Обзор"] = "Browse",
            ["СОХРАНИТЬ"] = "SAVE",
            ["Открыть папку логов"] = "Open logs folder",
            ["Выйти из аккаунта"] = "Log out",
            ["🌐 Наши сервера"] = "🌐 SERVERS",
            ["СПИСОК СЕРВЕРОВ"] = "SERVER LIST",
            ["🎮 Другие игры"] = "🎮 OTHER GAMES",
            ["ДРУГИЕ ИГРЫ"] = "OTHER GAMES",
            ["Namalsk Stalker PVE+PVP"] = "Namalsk Stalker PVE+PVP",
            ["Карта: Namalsk  |  Онлайн: 23/30"] = "Map: Namalsk  |  Online: 23/30",
            ["ПОДКЛЮЧИТЬСЯ"] = "CONNECT",
            ["💳 Поддержать проект"] = "💳 SUPPORT PROJECT",
            ["ПРОФИЛЬ ИГРОКА"] = "PLAYER PROFILE",
            ["ID Игрока: "] = "Player ID: ",
            ["Добро пожаловать на проект DalveZo"] = "Welcome to the DalveZo project",
            ["Для более комфортной игры вы можете приобрести V.I.P аккаунт."] = "For a more comfortable game, you can purchase a V.I.P account.",
            ["Подробнее о преимуществах V.I.P аккаунта в нашем Discord."] = "Learn more about V.I.P benefits in our Discord.",
            ["Нажмите для покупки V.I.P аккаунта"] = "Click to purchase a V.I.P account",
            ["Закрыть можно через 30 сек"] = "You can close this in 30 sec",
            ["Закрыть"] = "Close",
            ["АВТОРИЗАЦИЯ"] = "AUTHORIZATION",
            ["Email (Gmail)"] = "Email (Gmail)",
            ["Пароль"] = "Password",
            ["Показать"] = "Show",
            ["Скрыть"] = "Hide",
            ["Забыли пароль?"] = "Forgot password?",
            ["Запомнить меня"] = "Remember me",
            ["ВОЙТИ"] = "LOGIN",
            ["Нет аккаунта? Зарегистрироваться"] = "No account? Register",
            ["РЕГИСТРАЦИЯ"] = "REGISTRATION",
            ["Игровой никнейм"] = "Nickname",
            ["Gmail (Email)"] = "Gmail (Email)",
            ["Создайте пароль"] = "Create password",
            ["Подтвердите пароль"] = "Confirm password",
            ["ПРОДОЛЖИТЬ И ОТПРАВИТЬ КОД"] = "CONTINUE AND SEND CODE",
            ["Введите код из письма (6 цифр)"] = "Enter the email code (6 digits)",
            ["ПОДТВЕРДИТЬ И ЗАРЕГИСТРИРОВАТЬСЯ"] = "CONFIRM AND REGISTER",
            ["Уже есть аккаунт? Войти"] = "Already have an account? Login",
            ["ВОССТАНОВЛЕНИЕ"] = "PASSWORD RESET",
            ["Введите ваш Email"] = "Enter your Email",
            ["ОТПРАВИТЬ КОД СБРОСА"] = "SEND RESET CODE",
            ["Код из письма (6 цифр)"] = "Email code (6 digits)",
            ["Новый пароль"] = "New password",
            ["СМЕНИТЬ ПАРОЛЬ"] = "CHANGE PASSWORD",
            ["Вспомнили пароль? Войти"] = "Remembered your password? Login",
            ["⛔ ДОСТУП ЗАБЛОКИРОВАН"] = "⛔ ACCESS BLOCKED",
            ["ПРИЧИНА БЛОКИРОВКИ"] = "BAN REASON",
            ["ЗАКРЫТЬ ПРИЛОЖЕНИЕ"] = "CLOSE APPLICATION",
            ["Предупреждение запуска"] = "Launch warning",
            ["ПРЕДУПРЕЖДЕНИЕ"] = "WARNING",
            ["OK"] = "OK",
            ["🔒 Ваш Steam ID"] = "🔒 Your Steam ID",
            ["📋 Копировать"] = "📋 Copy",
            ["🔼 Свернуть в трей"] = "🔼 Minimize to tray",
            ["❌ Закрыть игру"] = "❌ Close game",
            ["↩ Вернуться в лаунчер"] = "↩ Return to launcher",
            ["Техническая ошибка"] = "Technical error",
            ["Открыть папку логов"] = "Open logs folder",
            ["Скопировать лог"] = "Copy log",
            ["Открыть Discord"] = "Open Discord",
            ["Закрыть"] = "Close",
            ["Обновление лаунчера"] = "Launcher update",
            ["🔄 ДОСТУПНА НОВАЯ ВЕРСИЯ!"] = "🔄 NEW VERSION AVAILABLE!",
            ["ОБНОВИТЬ"] = "UPDATE"
        };

        /// <summary>
        /// Covers fewer texts than English; a key missing here, such as the background color label,
        /// keeps whatever text it currently shows when Ukrainian is selected.
        /// </summary>
        private static readonly Dictionary<string, string> Ukrainian = new(System.StringComparer.Ordinal)
        {
            ["НАСТРОЙКИ"] = "НАЛАШТУВАННЯ",
            ["Акцентный цвет (HEX):"] = "Акцентний колір (HEX):",
            ["Включать звук у intro"] = "Увімкнути звук intro",
            ["Размер окна:"] = "Розмір вікна:",
            ["Игровой никнейм:"] = "Ігровий нікнейм:",
            ["Путь к папке с DalveZo:"] = "Шлях до папки DalveZo:",
            ["Обзор"] = "Огляд",
            ["СОХРАНИТЬ"] = "ЗБЕРЕГТИ",
            ["Открыть папку логов"] = "Відкрити папку логів",
            ["Выйти из аккаунта"] = "Вийти з акаунта",
            ["🌐 Наши сервера"] = "🌐 НАШІ СЕРВЕРИ",
            ["СПИСОК СЕРВЕРОВ"] = "СПИСОК СЕРВЕРІВ",
            ["🎮 Другие игры"] = "🎮 ІНШІ ІГРИ",
            ["ДРУГИЕ ИГРЫ"] = "ІНШІ ІГРИ",
            ["Карта: Namalsk  |  Онлайн: 23/30"] = "Мапа: Namalsk  |  Онлайн: 23/30",
            ["ПОДКЛЮЧИТЬСЯ"] = "ПІДКЛЮЧИТИСЯ",
            ["💳 Поддержать проект"] = "💳 ПІДТРИМАТИ ПРОЄКТ",
            ["ПРОФИЛЬ ИГРОКА"] = "ПРОФІЛЬ ГРАВЦЯ",
            ["ID Игрока: "] = "ID гравця: ",
            ["АВТОРИЗАЦИЯ"] = "АВТОРИЗАЦІЯ",
            ["Пароль"] = "Пароль",
            ["Показать"] = "Показати",
            ["Скрыть"] = "Сховати",
            ["Забыли пароль?"] = "Забули пароль?",
            ["Запомнить меня"] = "Запам'ятати мене",
            ["ВОЙТИ"] = "УВІЙТИ",
            ["Нет аккаунта? Зарегистрироваться"] = "Немає акаунта? Зареєструватися",
            ["РЕГИСТРАЦИЯ"] = "РЕЄСТРАЦІЯ",
            ["Игровой никнейм"] = "Ігровий нікнейм",
            ["Создайте пароль"] = "Створіть пароль",
            ["Подтвердите пароль"] = "Підтвердьте пароль",
            ["ПРОДОЛЖИТЬ И ОТПРАВИТЬ КОД"] = "ПРОДОВЖИТИ Й НАДІСЛАТИ КОД",
            ["Введите код из письма (6 цифр)"] = "Введіть код із листа (6 цифр)",
            ["ПОДТВЕРДИТЬ И ЗАРЕГИСТРИРОВАТЬСЯ"] = "ПІДТВЕРДИТИ Й ЗАРЕЄСТРУВАТИСЯ",
            ["Уже есть аккаунт? Войти"] = "Вже є акаунт? Увійти",
            ["ВОССТАНОВЛЕНИЕ"] = "ВІДНОВЛЕННЯ",
            ["Введите ваш Email"] = "Введіть ваш Email",
            ["ОТПРАВИТЬ КОД СБРОСА"] = "НАДІСЛАТИ КОД СКИДАННЯ",
            ["Новый пароль"] = "Новий пароль",
            ["СМЕНИТЬ ПАРОЛЬ"] = "ЗМІНИТИ ПАРОЛЬ",
            ["Вспомнили пароль? Войти"] = "Згадали пароль? Увійти",
            ["⛔ ДОСТУП ЗАБЛОКИРОВАН"] = "⛔ ДОСТУП ЗАБЛОКОВАНО",
            ["ПРИЧИНА БЛОКИРОВКИ"] = "ПРИЧИНА БЛОКУВАННЯ",
            ["ЗАКРЫТЬ ПРИЛОЖЕНИЕ"] = "ЗАКРИТИ ПРОГРАМУ",
            ["Предупреждение запуска"] = "Попередження запуску",
            ["ПРЕДУПРЕЖДЕНИЕ"] = "ПОПЕРЕДЖЕННЯ",
            ["🔒 Ваш Steam ID"] = "🔒 Ваш Steam ID",
            ["📋 Копировать"] = "📋 Копіювати",
            ["🔼 Свернуть в трей"] = "🔼 Згорнути в трей",
            ["❌ Закрыть игру"] = "❌ Закрити гру",
            ["↩ Вернуться в лаунчер"] = "↩ Повернутися до лаунчера",
            ["Техническая ошибка"] = "Технічна помилка",
            ["Скопировать лог"] = "Копіювати лог",
            ["Открыть Discord"] = "Відкрити Discord",
            ["Закрыть"] = "Закрити",
            ["Обновление лаунчера"] = "Оновлення лаунчера",
            ["🔄 ДОСТУПНА НОВАЯ ВЕРСИЯ!"] = "🔄 ДОСТУПНА НОВА ВЕРСІЯ!",
            ["ОБНОВИТЬ"] = "ОНОВИТИ"
        };

        /// <summary>
        /// Shared by every caller of Translate; Apply sets it, and any value other than en or uk
        /// makes Translate return Russian.
        /// </summary>
        public static string CurrentLanguage { get; set; } = "ru";

        /// <summary>
        /// Example with CurrentLanguage uk: SAVE matches the English value of СОХРАНИТЬ, so the key
        /// becomes СОХРАНИТЬ and the Ukrainian lookup returns ЗБЕРЕГТИ; translating ЗБЕРЕГТИ again
        /// maps it back to the same key and gives the same result.
        /// </summary>
        public static string Translate(string value)
        {
            // Null or empty text is returned as is, so empty controls pass through untouched.
            if (string.IsNullOrEmpty(value))
                return value;

            string russian = value;
            // With no break, a value matched by several keys would resolve to the last one in
            // enumeration order, so each display text belongs to one key only.
            foreach (var pair in English)
                if (pair.Value == russian)
                    russian = pair.Key;
            // The Ukrainian pass runs on the result of the English pass; a text identical in both
            // languages, such as Пароль, maps to its own key and stays stable.
            foreach (var pair in Ukrainian)
                if (pair.Value == russian)
                    russian = pair.Key;

            // Lookups fall back to the text as passed in, not the Russian key, so a text unknown
            // to the target dictionary is not reverted to Russian.
            if (CurrentLanguage == "en")
                return English.TryGetValue(russian, out string? translated) ? translated : value;
            if (CurrentLanguage == "uk")
                return Ukrainian.TryGetValue(russian, out string? translated) ? translated : value;
            // For Russian, a text found in either dictionary becomes its key; an unknown text
            // comes back unchanged.
            return russian;
        }

        public static void Apply(DependencyObject root, string language)
        {
            // Any code other than en or uk, including null, selects Russian.
            CurrentLanguage = language == "en" || language == "uk" ? language : "ru";
            // Called from a constructor, a window has no visual tree yet, so the walk waits for
            // Loaded.
            if (root is FrameworkElement { IsLoaded: false } element)
            {
                void ApplyWhenLoaded(object sender, RoutedEventArgs e)
                {
                    // The handler removes itself before walking, so one Apply call translates the
                    // tree only once even if Loaded fires again.
                    element.Loaded -= ApplyWhenLoaded;
                    ApplyToTree(element);
                }
                element.Loaded += ApplyWhenLoaded;
                return;
            }
            // A loaded element, or one that is not a FrameworkElement, is walked immediately.
            ApplyToTree(root);
        }

        /// <summary>
        /// Walks the visual tree, which a window has only once it is loaded (Apply waits for
        /// that); content that is not a string is left alone.
        /// </summary>
        private static void ApplyToTree(DependencyObject element)
        {
            if (element is Window window)
                window.Title = Translate(window.Title);
            if (element is TextBlock text)
                text.Text = Translate(text.Text);
            if (element is Button button && button.Content is string buttonText)
                button.Content = Translate(buttonText);
            // CheckBox derives from ToggleButton, so a check box passes both this branch and the
            // next; the second Translate receives already translated text and returns it unchanged
            // through the reverse lookup.
            if (element is System.Windows.Controls.Primitives.ToggleButton toggle && toggle.Content is string toggleText)
                toggle.Content = Translate(toggleText);
            if (element is CheckBox check && check.Content is string checkText)
                check.Content = Translate(checkText);
            // Each language name is shown in its own script, chosen by the Tag: ru and uk get
            // their own names, and any other tag shows English, whatever language is selected.
            if (element is ComboBoxItem item && item.Tag is string tagText)
                item.Content = tagText == "ru" ? "Русский" : tagText == "uk" ? "Українська" : "English";

            // Only elements present in the visual tree at this moment are reached; elements
            // created later are not translated by this call.
            int count = VisualTreeHelper.GetChildrenCount(element);
            for (int i = 0; i < count; i++)
                ApplyToTree(VisualTreeHelper.GetChild(element, i));
        }
    }
}
