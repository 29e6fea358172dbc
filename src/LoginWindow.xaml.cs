/*
 * Runs the launcher's sign-in window: email and password login, two-step registration with an
 * emailed code, and two-step password reset, each sent as JSON through ApiClient. On construction
 * it loads settings, restores a DPAPI-encrypted session file into ApiClient's tokens, and then
 * tries to log in with the stored token before the user types anything. A successful login, manual
 * or automatic, fills ApiClient, UserSession and the saved settings. It then rewrites or deletes
 * the session file according to the remember-me box, opens MainWindow and hides this window. A 403
 * response is treated as a ban, and the ApiClient ban event shows BanWindow and then ends the
 * application.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;


namespace MilaTix
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Tracks which of the two password controls currently holds the live text: false means
        /// PasswordBox, true means VisiblePasswordTextBox. LoginButton_Click reads the password
        /// from whichever one this flag names.
        /// </summary>
        private bool isPasswordVisible = false;

        // Путь к файлу с сохранённой сессией (Email и токены)
        private static readonly string sessionFile =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "session.dat");

        /// <summary>
        /// Loaded once in the constructor; each successful login changes its Nickname and
        /// RememberMe and writes it back through SettingsManager.Save.
        /// </summary>
        private LauncherSettings _settings;


        /// <summary>
        /// True only for a non-blank string whose every character is an ASCII letter, digit or
        /// underscore. Explicit character ranges are used rather than char.IsLetter, so "Player_1"
        /// passes but Cyrillic letters, spaces or hyphens fail, e.g. "my nick" is rejected because
        /// of the space.
        /// </summary>
        private static bool IsEnglishNickname(string nickname)
        {
            return !string.IsNullOrWhiteSpace(nickname)
                && nickname.All(character =>
                    (character >= 'A' && character <= 'Z') ||
                    (character >= 'a' && character <= 'z') ||
                    (character >= '0' && character <= '9') ||
                    character == '_');
        }

        /// <summary>
        /// Used when the HTTP call itself throws, such as a connection failure or timeout. A
        /// request that completes with a non-success status goes through
        /// ApiClient.GetErrorMessageAsync instead.
        /// </summary>
        private void ShowRequestError(Exception exception, string operation)
        {
            MessageBox.Show(
                ApiClient.GetExceptionMessage(exception, operation),
                "Ошибка подключения",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }


        public LoginWindow()
        {
            InitializeComponent();
            // Settings must be loaded before Localization.Apply, because the UI language comes
            // from them.
            _settings = SettingsManager.Load();
            Localization.Apply(this, _settings.Language);
            ApplySettingsToUI();
            // Must run before TryAutoLoginAsync: it places the stored tokens into
            // ApiClient.AuthToken, and auto-login returns at once when that token is empty.
            LoadSavedEmail();
            // Started without awaiting, so the constructor carries on and the window can appear
            // while the profile check is in flight. Its result is handled inside the method.
            _ = TryAutoLoginAsync();

            // Подписываемся на событие бана от ApiClient
            ApiClient.OnBanDetected += HandleBan;

        }

        /// <summary>
        /// Restores the remember-me state from settings; LoadSavedEmail runs afterwards and may
        /// force the box on when a session file exists.
        /// </summary>
        private void ApplySettingsToUI()
        {
            RememberMeCheckBox.IsChecked = _settings.RememberMe;
        }



        // ================================================================
        // УПРАВЛЕНИЕ ОКНОМ
        // ================================================================

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only while the left button is down, since WPF raises an exception
            // if it is called otherwise.
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        /// <summary>
        /// Ends the whole application, not just this window, so a hidden MainWindow would close
        /// too.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
            => Application.Current.Shutdown();

        /// <summary>
        /// Copies the text between the masked and plain controls in both directions, so whatever
        /// was typed in one view survives the switch; edits made in the plain box are written back
        /// when hiding.
        /// </summary>
        private void TogglePasswordButton_Click(object sender, RoutedEventArgs e)
        {
            if (!isPasswordVisible)
            {
                VisiblePasswordTextBox.Text = PasswordBox.Password;
                PasswordBox.Visibility = Visibility.Hidden;
                VisiblePasswordTextBox.Visibility = Visibility.Visible;
                TogglePasswordButton.Content = "Скрыть";
                TogglePasswordButton.Foreground = new SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x00, 0xA8, 0x8F));
                isPasswordVisible = true;
            }
            else
            {
                PasswordBox.Password = VisiblePasswordTextBox.Text;
                VisiblePasswordTextBox.Visibility = Visibility.Hidden;
                PasswordBox.Visibility = Visibility.Visible;
                TogglePasswordButton.Content = "Показать";
                TogglePasswordButton.Foreground = new SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x88, 0x88, 0x99));
                isPasswordVisible = false;
            }
        }

        /// <summary>
        /// Always reopens registration at step 1, hiding the code-entry step even if a code was
        /// already requested; field contents are left as they were.
        /// </summary>
        private void ShowRegisterPanel_Click(object sender, RoutedEventArgs e)
        {
            LoginPanel.Visibility = Visibility.Hidden;
            ForgotPasswordPanel.Visibility = Visibility.Hidden;
            RegisterPanel.Visibility = Visibility.Visible;
            RegStep1Panel.Visibility = Visibility.Visible;
            RegStep2Panel.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Always reopens recovery at the email step, in the same way as the registration panel.
        /// </summary>
        private void ShowForgotPasswordPanel_Click(object sender, RoutedEventArgs e)
        {
            LoginPanel.Visibility = Visibility.Hidden;
            RegisterPanel.Visibility = Visibility.Hidden;
            ForgotPasswordPanel.Visibility = Visibility.Visible;
            ForgotStep1Panel.Visibility = Visibility.Visible;
            ForgotStep2Panel.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Leaves the step sub-panels as they are; the two Show*Panel handlers above reset them
        /// when their panel is reopened.
        /// </summary>
        private void ShowLoginPanel_Click(object sender, RoutedEventArgs e)
        {
            RegisterPanel.Visibility = Visibility.Hidden;
            ForgotPasswordPanel.Visibility = Visibility.Hidden;
            LoginPanel.Visibility = Visibility.Visible;
        }

        // ================================================================
        // СОХРАНЕНИЕ / ЗАГРУЗКА СЕССИИ
        // ================================================================

        private void LoadSavedEmail()
        {
            // Reads the session file, decrypts it with DPAPI in CurrentUser scope so only the same
            // Windows user can read it, deserializes it into SavedSession, and fills the email box
            // and ApiClient tokens, turning null fields into empty strings. Any failure
            // (unreadable file, wrong user, invalid JSON) is swallowed and the window starts
            // blank.
            try
            {
                if (File.Exists(sessionFile))
                {
                    var encrypted = File.ReadAllBytes(sessionFile);
                    var decrypted = ProtectedData.Unprotect(encrypted, null,
                        DataProtectionScope.CurrentUser);
                    var json = Encoding.UTF8.GetString(decrypted);
                    var saved = JsonSerializer.Deserialize<SavedSession>(json);
                    if (saved != null)
                    {
                        LoginTextBox.Text = saved.Email ?? "";
                        ApiClient.AuthToken = saved.JwtToken ?? "";
                        ApiClient.RefreshToken = saved.RefreshToken ?? "";
                        // The file is only written while remember-me is on, so its presence is
                        // taken to mean the box was checked at the last login.
                        RememberMeCheckBox.IsChecked = true;
                    }
                }
            }
            catch { /* если файл повреждён — игнорируем */ }
        }

        /// <summary>
        /// The inverse of LoadSavedEmail: JSON, then UTF-8 bytes, then DPAPI, overwriting any
        /// previous file. A failure only costs persistence; the login that called it still goes
        /// ahead.
        /// </summary>
        private void SaveSession(string email, string jwtToken, string refreshToken)
        {
            try
            {
                var session = new SavedSession { Email = email, JwtToken = jwtToken, RefreshToken = refreshToken };
                var json = JsonSerializer.Serialize(session);
                var encrypted = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(json), null,
                    DataProtectionScope.CurrentUser);
                File.WriteAllBytes(sessionFile, encrypted);
            }
            catch { /* если не получилось — просто не сохраняем */ }
        }

        /// <summary>
        /// Static so it can be called without a LoginWindow instance; afterwards LoadSavedEmail
        /// finds nothing to restore on the next start.
        /// </summary>
        internal static void ClearSession()
        {
            if (File.Exists(sessionFile)) File.Delete(sessionFile);
        }

        private async Task TryAutoLoginAsync()
        {
            // No stored token means there is nothing to validate, and the user logs in by hand.
            if (string.IsNullOrEmpty(ApiClient.AuthToken)) return;

            HttpResponseMessage checkResp;
            try
            {
                // The profile endpoint serves only as a token check; the body is inspected below
                // but not parsed for user data.
                checkResp = await ApiClient.GetAsync("/api/user/profile");
            }
            catch (Exception ex)
            {
                ShowRequestError(ex, "Вход в аккаунт");
                return;
            }

            if (checkResp.IsSuccessStatusCode)
            {
                var profileText = await checkResp.Content.ReadAsStringAsync();
                var trimmed = profileText.TrimStart();
                // A blank body, or one whose first non-whitespace character is '<', means a web
                // page came back instead of API JSON. Auto-login stops there without clearing the
                // tokens.
                if (string.IsNullOrWhiteSpace(profileText) || trimmed.StartsWith("<") || trimmed.StartsWith("<!DOCTYPE") || trimmed.StartsWith("<?xml"))
                {
                    // Logs the Content-Type and at most the first 200 characters; Math.Min guards
                    // short bodies, so a 50-character page is logged whole.
                    App.Log($"Auto-login получил HTML вместо JSON. Content-Type: {checkResp.Content.Headers.ContentType}; тело: {profileText.Substring(0, Math.Min(200, profileText.Length))}");
                    MessageBox.Show("Сервер вернул HTML вместо JSON. Проверьте HTTPS и проксирование /api/* на backend.",
                        "Ошибка подключения", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The email comes from the text box that LoadSavedEmail filled.
                await ProceedToMainWindow();
                return;
            }

            // On 401 the refresh token is tried once, and the profile is requested again with the
            // new access token. Both steps must succeed, otherwise control falls through to the
            // token reset at the end.
            if (checkResp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                var refreshed = await ApiClient.TryRefreshTokenAsync();
                if (refreshed)
                {
                    var retryResp = await ApiClient.GetAsync("/api/user/profile");
                    refreshed = retryResp.IsSuccessStatusCode;
                }

                if (refreshed)
                {
                    // Writes the refreshed tokens at once; ProceedToMainWindow then saves again or
                    // deletes the file according to the checkbox.
                    SaveSession(LoginTextBox.Text.Trim(), ApiClient.AuthToken, ApiClient.RefreshToken);
                    await ProceedToMainWindow();
                    return;
                }
            }
            else if (checkResp.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                // A 403 is read as a ban. The "error" field, when present, becomes the reason
                // shown in BanWindow; invalid JSON or a missing field leads to the generic message
                // below. The stored tokens are not cleared on this path.
                var bodyText = await checkResp.Content.ReadAsStringAsync();
                try
                {
                    using var doc = JsonDocument.Parse(bodyText);
                    if (doc.RootElement.TryGetProperty("error", out var e))
                    {
                        string banReason = e.GetString() ?? "Причина не указана";
                        Dispatcher.Invoke(() => { new BanWindow(banReason).ShowDialog(); });
                        return;
                    }
                }
                catch { }
                MessageBox.Show("Ваш аккаунт заблокирован.", "Доступ запрещён",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Reached after a failed refresh or any other status. Both tokens are dropped from
            // memory and the box is unchecked, so the next manual login calls ClearSession unless
            // the user checks it again.
            ApiClient.AuthToken = "";
            ApiClient.RefreshToken = "";
            if (RememberMeCheckBox.IsChecked == true) RememberMeCheckBox.IsChecked = false;
        }

        private async Task ProceedToMainWindow()
        {
            // The auto-login path has no server nickname, so the email stands in for the nickname
            // in UserSession and settings, unlike LoginButton_Click.
            string email = LoginTextBox.Text.Trim();
            UserSession.Token = ApiClient.AuthToken;
            UserSession.Nickname = email;
            UserSession.Email = email;
            _settings.Nickname = email;
            _settings.RememberMe = RememberMeCheckBox.IsChecked == true;
            SettingsManager.Save(_settings);

            if (RememberMeCheckBox.IsChecked == true)
                SaveSession(email, ApiClient.AuthToken, ApiClient.RefreshToken);
            else
                ClearSession();

            // Opening the main window is marshalled through the Dispatcher so it runs on the UI
            // thread.
            await Dispatcher.InvokeAsync(() => OpenMainWindow(email, ApiClient.AuthToken));
        }

        /// <summary>
        /// Hides rather than closes, so this instance and its OnBanDetected subscription stay alive
        /// after login. If MainWindow fails to build, the error is reported and the login window
        /// stays visible.
        /// </summary>
        private void OpenMainWindow(string nickname, string token)
        {
            try
            {
                var main = new MainWindow();
                main.SetUserData(nickname, token);
                main.Show();
                this.Hide();
            }
            catch (Exception ex)
            {
                App.ShowTechnicalError("открытие главного окна после входа", ex);
            }
        }

        // ================================================================
        // ВХОД
        // ================================================================

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            string email = LoginTextBox.Text.Trim();
            // Reads whichever control is currently showing, since only that one may hold the
            // latest edits.
            string password = isPasswordVisible ? VisiblePasswordTextBox.Text : PasswordBox.Password;
            // The hardware ID from ApiClient.GetHWID is sent with login, send-code and register
            // requests.
            string hwid = ApiClient.GetHWID();

            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                MessageBox.Show("Заполните Email и Пароль!", "Ошибка",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var data = new LoginRequest { email = email, password = password, hwid = hwid };
            var content = JsonSerializer.Serialize(data);

            HttpResponseMessage response;
            try
            {
                response = await ApiClient.PostAsync("/api/auth/login", content);
            }
            catch (Exception ex)
            {
                ShowRequestError(ex, "Вход в аккаунт");
                return;
            }

            if (response.IsSuccessStatusCode)
            {
                var responseString = await response.Content.ReadAsStringAsync();
                var trimmed = responseString.TrimStart();
                // Same HTML guard as auto-login; it must run before JsonDocument.Parse, which
                // would throw on such a body.
                if (string.IsNullOrWhiteSpace(responseString) || trimmed.StartsWith("<") || trimmed.StartsWith("<!DOCTYPE") || trimmed.StartsWith("<?xml"))
                {
                    App.Log($"Логин API вернул HTML вместо JSON. Content-Type: {response.Content.Headers.ContentType}; тело: {responseString.Substring(0, Math.Min(200, responseString.Length))}");
                    MessageBox.Show("Сервер вернул HTML вместо JSON. Проверьте HTTPS и проксирование /api/* на backend.",
                        "Ошибка входа", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                using var doc = JsonDocument.Parse(responseString);
                var root = doc.RootElement;

                // A missing or null "token" or "refresh_token" becomes an empty string rather than
                // an exception.
                string token = root.TryGetProperty("token", out var tokenElement) ? tokenElement.GetString() ?? "" : "";
                string refreshToken = root.TryGetProperty("refresh_token", out var refreshElement) ? refreshElement.GetString() ?? "" : "";

                // Вытаскиваем игровой никнейм из ответа сервера
                string nickname = email;
                // Example: a response {"token":"t","nickname":""} keeps nickname equal to the
                // email, because an empty server nickname is ignored.
                if (root.TryGetProperty("nickname", out var nickElement) && !string.IsNullOrEmpty(nickElement.GetString()))
                {
                    nickname = nickElement.GetString();
                }

                // Сохраняем данные для всего лаунчера
                ApiClient.AuthToken = token;
                // ApiClient tokens are set before UserSession and the session file, so later API
                // calls use the new token.
                ApiClient.RefreshToken = refreshToken;

                UserSession.Token = token;
                UserSession.Nickname = nickname; // Записываем в сессию никнейм из игры!
                UserSession.Email = email;       // Почта для входа

                // Unlike ProceedToMainWindow, settings here store the server nickname rather than
                // the email.
                _settings.Nickname = nickname;
                _settings.RememberMe = RememberMeCheckBox.IsChecked == true;
                SettingsManager.Save(_settings);

                if (RememberMeCheckBox.IsChecked == true)
                    SaveSession(email, token, refreshToken);
                else
                    ClearSession();

                // Called directly, without the Dispatcher, because this async void handler resumes
                // on the UI thread after its awaits.
                OpenMainWindow(nickname, token);
            }
            else
            {
                // Проверяем, не забанили ли нас
                if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    // Same ban handling as in auto-login: the "error" field becomes the ban
                    // reason, and anything unparsable falls back to a generic blocked message.
                    var bodyText = await response.Content.ReadAsStringAsync();
                    try
                    {
                        using var doc = JsonDocument.Parse(bodyText);
                        if (doc.RootElement.TryGetProperty("error", out var errorElement))
                        {
                            string banReason = errorElement.GetString() ?? "Причина не указана";
                            Dispatcher.Invoke(() => { new BanWindow(banReason).ShowDialog(); });
                            return;
                        }
                    }
                    catch { }
                    MessageBox.Show("Ваш аккаунт заблокирован.", "Доступ запрещён",
                       MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    // Any other failure status is turned into text by ApiClient and shown in a
                    // message box.
                    string errorText = await ApiClient.GetErrorMessageAsync(response, "Вход в аккаунт");
                    MessageBox.Show(errorText, "Ошибка входа",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }


        // ================================================================
        // ОТПРАВКА КОДА (шаг 1 регистрации)
        // ================================================================

        private async void SendCodeButton_Click(object sender, RoutedEventArgs e)
        {
            string nickname = RegNickTextBox.Text.Trim();
            string email = RegEmailTextBox.Text.Trim();
            string password = RegPasswordBox.Password;
            string confirmPassword = RegConfirmPasswordBox.Password;
            string hwid = ApiClient.GetHWID();

            // Checks run in this order, and the first failure stops the send: empty fields,
            // nickname characters, an '@' in the email, then matching passwords.
            if (string.IsNullOrEmpty(nickname) || string.IsNullOrEmpty(email) ||
                string.IsNullOrEmpty(password) || string.IsNullOrEmpty(confirmPassword))
            {
                MessageBox.Show("Заполните все поля!", "Внимание", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!IsEnglishNickname(nickname))
            {
                MessageBox.Show("Никнейм должен содержать только английские буквы, цифры и знак _.", "Ошибка",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!email.Contains("@"))
            {
                MessageBox.Show("Введите корректный Email!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (password != confirmPassword)
            {
                MessageBox.Show("Пароли не совпадают!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The password is not sent at this step; RegisterButton_Click reads it again from the
            // same box in step 2.
            var data = new SendCodeRequest { username = nickname, email = email, hwid = hwid };
            var content = JsonSerializer.Serialize(data);
            HttpResponseMessage response;
            try
            {
                response = await ApiClient.PostAsync("/api/auth/send-code", content);
            }
            catch (Exception ex)
            {
                ShowRequestError(ex, "Отправка кода регистрации");
                return;
            }

            if (response.IsSuccessStatusCode)
            {
                MessageBox.Show("Код подтверждения отправлен на почту!", "Успешно", MessageBoxButton.OK, MessageBoxImage.Information);
                RegStep1Panel.Visibility = Visibility.Hidden;
                RegStep2Panel.Visibility = Visibility.Visible;
                // Started only after a successful send, so a failed request leaves the button
                // usable at once.
                StartResendTimer();
            }
            else
            {
                string err = await ApiClient.GetErrorMessageAsync(response, "Отправка кода регистрации");
                MessageBox.Show(err, "Ошибка регистрации", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ================================================================
        // ТАЙМЕР ПОВТОРНОЙ ОТПРАВКИ (120 секунд)
        // ================================================================

        private async void StartResendTimer()
        {
            // Runs on the UI thread; Task.Delay yields between ticks, so the window stays
            // responsive. The label counts 120 down to 1, about two minutes in all, and the button
            // stays disabled the whole time, so it cannot be started twice from the button.
            SendCodeButton.IsEnabled = false;
            int secondsLeft = 120;

            while (secondsLeft > 0)
            {
                SendCodeButton.Content = $"Повтор через {secondsLeft} сек";
                await Task.Delay(1000);
                secondsLeft--;
            }

            SendCodeButton.Content = "Отправить код";
            SendCodeButton.IsEnabled = true;
        }

        // ================================================================
        // РЕГИСТРАЦИЯ (шаг 2 — ввод кода и создание аккаунта)
        // ================================================================

        private async void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            // All step-1 fields are read again here, so any change made after the code was sent is
            // what gets registered.
            string nickname = RegNickTextBox.Text.Trim();
            string email = RegEmailTextBox.Text.Trim();
            string password = RegPasswordBox.Password;
            string code = RegCodeTextBox.Text.Trim();
            string hwid = ApiClient.GetHWID();

            // The nickname is checked again because it is read afresh from the box.
            if (!IsEnglishNickname(nickname))
            {
                MessageBox.Show("Никнейм должен содержать только английские буквы, цифры и знак _.", "Ошибка",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrEmpty(code))
            {
                MessageBox.Show("Введите код подтверждения из письма!", "Внимание", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The Steam ID read by MainWindow's static helper goes into the registration payload
            // as steam_id.
            string steamId = MainWindow.ReadSteamIdFromGseConfig();
            var data = new RegisterRequest { username = nickname, email = email, password = password, code = code, hwid = hwid, steam_id = steamId };
            var content = JsonSerializer.Serialize(data);
            HttpResponseMessage response;
            try
            {
                response = await ApiClient.PostAsync("/api/auth/register", content);
            }
            catch (Exception ex)
            {
                ShowRequestError(ex, "Регистрация аккаунта");
                return;
            }

            // On success the user is sent to login with the email filled in; the registration
            // fields and step panels are left as they are.
            if (response.IsSuccessStatusCode)
            {
                MessageBox.Show("Аккаунт успешно создан! Войдите, используя ваш Email.", "Успешно", MessageBoxButton.OK, MessageBoxImage.Information);
                RegisterPanel.Visibility = Visibility.Hidden;
                LoginPanel.Visibility = Visibility.Visible;
                LoginTextBox.Text = email;
            }
            else
            {
                // Errors for this step are shown inline under the code field rather than in a
                // message box.
                RegCodeBorder.BorderBrush = new SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xFF, 0x4D, 0x4D));
                RegCodeErrorText.Text = await ApiClient.GetErrorMessageAsync(response, "Регистрация аккаунта");
                RegCodeErrorText.Visibility = Visibility.Visible;
            }
        }

        // ================================================================
        // ВОССТАНОВЛЕНИЕ ПАРОЛЯ
        // ================================================================

        private async void SendForgotCodeButton_Click(object sender, RoutedEventArgs e)
        {
            string email = ForgotEmailTextBox.Text.Trim();
            // The only email check is non-empty and containing '@', the same rule used for
            // registration.
            if (string.IsNullOrEmpty(email) || !email.Contains("@"))
            {
                MessageBox.Show("Введите корректный Email!", "Внимание", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var data = new ForgotPasswordCodeRequest { email = email };
            var content = JsonSerializer.Serialize(data);
            HttpResponseMessage response;
            try
            {
                response = await ApiClient.PostAsync("/api/auth/forgot-password", content);
            }
            catch (Exception ex)
            {
                ShowRequestError(ex, "Восстановление пароля");
                return;
            }

            if (response.IsSuccessStatusCode)
            {
                MessageBox.Show("Код восстановления отправлен вам на почту!", "Успешно", MessageBoxButton.OK, MessageBoxImage.Information);
                // The reset step reads the email again from ForgotEmailTextBox, so that box must
                // still hold the address the code was sent to.
                ForgotStep1Panel.Visibility = Visibility.Hidden;
                ForgotStep2Panel.Visibility = Visibility.Visible;
            }
            else
            {
                string err = await ApiClient.GetErrorMessageAsync(response, "Восстановление пароля");
                MessageBox.Show(err, "Ошибка восстановления", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void ResetPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            string email = ForgotEmailTextBox.Text.Trim();
            string code = ForgotCodeTextBox.Text.Trim();
            string newPassword = ForgotNewPasswordBox.Password;

            // Only the code and the new password are checked; the email is assumed to have passed
            // step 1.
            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(newPassword))
            {
                MessageBox.Show("Заполните код и новый пароль!", "Внимание", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var data = new ResetPasswordRequest { email = email, code = code, newPassword = newPassword };
            var content = JsonSerializer.Serialize(data);
            HttpResponseMessage response;
            try
            {
                response = await ApiClient.PostAsync("/api/auth/reset-password", content);
            }
            catch (Exception ex)
            {
                ShowRequestError(ex, "Смена пароля");
                return;
            }

            if (response.IsSuccessStatusCode)
            {
                // On success the user is sent back to login with the email filled in.
                MessageBox.Show("Пароль успешно изменен! Войдите по Email.", "Успешно", MessageBoxButton.OK, MessageBoxImage.Information);
                ForgotPasswordPanel.Visibility = Visibility.Hidden;
                LoginPanel.Visibility = Visibility.Visible;
                LoginTextBox.Text = email;
            }
            else
            {
                string err = await ApiClient.GetErrorMessageAsync(response, "Смена пароля");
                MessageBox.Show(err, "Ошибка смены пароля", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void HandleBan(string banReason)
        {
            // The ApiClient event may be raised off the UI thread, so the dialog is created
            // through Dispatcher.Invoke. ShowDialog blocks until BanWindow closes, and only then
            // does the shutdown run.
            Dispatcher.Invoke(() =>
            {
                // Отображаем попап бана
                var banWin = new BanWindow(banReason);
                banWin.ShowDialog();

                // После нажатия "Закрыть" в BanWindow, закрываем приложение
                Application.Current.Shutdown();
            });
        }
    }
}
