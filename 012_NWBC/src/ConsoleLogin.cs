using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.login.backend;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.cookiestore;
using com.sap.nw.nwbc.util.trace;

namespace NWBC
{
    /// <summary>
    /// The login dialog of this start, on the console: it asks for the password (and the user, when none is
    /// known), posts the backend's login form fields to the connection URL and keeps the session cookies the
    /// server sets in the internal cookie store.
    /// </summary>
    class ConsoleLogin : ILoginUi, ILoginControl
    {
        private readonly Connection _connection;
        private readonly Func<string> _readPassword;

        /// <summary>
        /// The login of <paramref name="connection"/>; <paramref name="readPassword"/> reads the password typed.
        /// </summary>
        public ConsoleLogin(Connection connection, Func<string> readPassword)
        {
            _connection = connection;
            _readPassword = readPassword;
        }

        public event Action<ConnectionStatus> OnLoginEnded;

        public event EventHandler Closed;

        public event EventHandler OnLoggedIn;

        public event EventHandler OnLoginReadyToUse;

        public LogonState LogonState { get; set; }

        public ILoginData LoginData { get; private set; }

        public ILoginControl GetLoginControl()
        {
            return this;
        }

        /// <summary>
        /// There is no browser on the console.
        /// </summary>
        public void CreateBrowser()
        {
        }

        /// <summary>
        /// The console is ready at once: the runtime then hands the login data to <see cref="Logon"/>.
        /// </summary>
        public void ShowDialog()
        {
            OnLoginReadyToUse?.Invoke(this, EventArgs.Empty);
        }

        public void Close()
        {
            Closed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Logs on with <paramref name="loginData"/> and the password typed on the console; a refused or failing
        /// logon ends the dialog not logged on, with the reason in the connection's status.
        /// </summary>
        public void Logon(ILoginData loginData)
        {
            LoginData = loginData;
            try
            {
                BackendSpecifics fields = BackendSpecifics.Get(_connection.Type);
                if (!loginData.LoginUser.IsSet())
                {
                    Console.Write("User: ");
                    loginData.LoginUser = Console.ReadLine();
                }
                Console.Write($"Password of {loginData.LoginUser} on {loginData.ConnectionName}: ");
                string password = _readPassword();

                string form = Field(fields.UserField, loginData.LoginUser) + "&" + Field(fields.PasswordField, password)
                    + "&" + Field(fields.ClientField, loginData.Client) + "&" + Field(fields.LanguageField, loginData.LoginLanguage);
                using (WebUtil.ResponseData response = WebUtil.SendHttpRequestAsync(loginData.ConnectionUrl, _connection, "POST", false, form)
                    .GetAwaiter().GetResult())
                {
                    Log.Verbose("Logon of ", loginData.LoginUser, ": HTTP ", (int)response.StatusCode);
                    if (response.IsSuccessful)
                    {
                        foreach (CookieData cookie in response.Cookies)
                            CookieHandler.Instance.GetInternalCookieStore().Add(cookie.Uri, cookie.Cookie, cookie.CookieHeader, true);
                        LogonState = LogonState.Logged;
                        OnLoggedIn?.Invoke(this, EventArgs.Empty);
                        return;
                    }
                    // a refusal answers the logon page again, its paragraph telling why
                    _connection.Status.Details = WebUtility.HtmlDecode(Regex.Match(response.ContentString, "<p>(.*?)</p>").Groups[1].Value);
                }
            }
            catch (Exception ex)
            {
                _connection.Status.Details = ex.InnerException?.Message ?? ex.Message;
            }
            LogonState = LogonState.NotLogged;
            OnLoginEnded?.Invoke(_connection.Status);
        }

        private static string Field(string name, string value)
        {
            return name + "=" + Uri.EscapeDataString(value ?? "");
        }

        /// <summary>
        /// Reads a line without showing it when the input is a terminal.
        /// </summary>
        public static string ReadPassword()
        {
            if (Console.IsInputRedirected)
                return Console.ReadLine();
            StringBuilder password = new StringBuilder();
            for (ConsoleKeyInfo key = Console.ReadKey(true); key.KeyChar != '\r' && key.KeyChar != '\n'; key = Console.ReadKey(true))
            {
                if (key.KeyChar == '\b' || key.KeyChar == '\u007f')
                    password.Length = Math.Max(0, password.Length - 1);
                else
                    password.Append(key.KeyChar);
            }
            Console.WriteLine();
            return password.ToString();
        }
    }
}
