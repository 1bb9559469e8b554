// Stand-in for Microsoft Edge WebView2 (Microsoft.Web.WebView2.Core), the page engine that needs
// Windows and the Edge runtime. Here: the enums, settings, event arguments and small objects that
// WebAccess reads. The engine itself (navigation, history, downloads) is in Motor.cs.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2MoveFocusReason { Programmatic, Next, Previous }
    public enum CoreWebView2KeyEventKind { KeyDown, KeyUp, SystemKeyDown, SystemKeyUp }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead }
    public enum CoreWebView2WebErrorStatus
    {
        Unknown, CertificateCommonNameIsIncorrect, CertificateExpired, ClientCertificateContainsErrors, CertificateRevoked,
        CertificateIsInvalid, ServerUnreachable, Timeout, ErrorHttpInvalidServerResponse, ConnectionAborted, ConnectionReset,
        Disconnected, CannotConnect, HostNameNotResolved, OperationCanceled
    }
    public enum CoreWebView2ScriptDialogKind { Alert, Confirm, Prompt, Beforeunload }
    public enum CoreWebView2TrackingPreventionLevel { None, Basic, Balanced, Strict }
    public enum CoreWebView2PreferredColorScheme { Auto, Light, Dark }
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2PrintDialogKind { Browser, System }
    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }
    public enum CoreWebView2ContextMenuTargetKind { Page, Image, SelectedText, Audio, Video }
    public enum CoreWebView2ContextMenuItemKind { Command, CheckBox, Radio, Separator, Submenu }
    [Flags]
    public enum CoreWebView2BrowsingDataKinds
    {
        None = 0, CacheStorage = 1 << 4, AllDomStorage = 1 << 5, Cookies = 1 << 6, DiskCache = 1 << 8,
        DownloadHistory = 1 << 9, GeneralAutofill = 1 << 10, PasswordAutosave = 1 << 11, BrowsingHistory = 1 << 12
    }

    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
        public string Language { get; set; }
        public bool AreBrowserExtensionsEnabled { get; set; }
    }

    public class CoreWebView2ControllerOptions
    {
        public bool IsInPrivateModeEnabled { get; set; }
        public string ProfileName { get; set; }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsBuiltInErrorPageEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsReputationCheckingRequired { get; set; } = true;
        /// <summary>
        /// The default user agent is this fixed string, unlike WebView2, which defaults to the user
        /// agent of the installed Edge runtime.
        /// </summary>
        public string UserAgent { get; set; } = "Mozilla/5.0 (WebAccess; stand-in engine)";
    }

    /// <summary>Holds an event open until Complete is called; the engine waits on it.</summary>
    public class CoreWebView2Deferral
    {
        internal readonly TaskCompletionSource<bool> Fim = new TaskCompletionSource<bool>();
        public void Complete() { Fim.TrySetResult(true); }
    }

    /// <summary>Base of the events that can be deferred.</summary>
    public abstract class ArgumentoAdiavel : EventArgs
    {
        CoreWebView2Deferral adiamento;
        public CoreWebView2Deferral GetDeferral() { return adiamento = new CoreWebView2Deferral(); }
        internal Task Esperar() { return adiamento == null ? Task.FromResult(true) : (Task)adiamento.Fim.Task; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool IsRedirected { get; internal set; }
        public bool Cancel { get; set; }
        public ulong NavigationId { get; internal set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
        public int HttpStatusCode { get; internal set; }
        public ulong NavigationId { get; internal set; }
    }

    public class CoreWebView2PhysicalKeyStatus
    {
        public int WasKeyDown { get; internal set; }
        public int IsKeyReleased { get; internal set; }
    }

    public class CoreWebView2AcceleratorKeyPressedEventArgs : EventArgs
    {
        public CoreWebView2KeyEventKind KeyEventKind { get; internal set; }
        public uint VirtualKey { get; internal set; }
        public CoreWebView2PhysicalKeyStatus PhysicalKeyStatus { get; internal set; } = new CoreWebView2PhysicalKeyStatus();
        public bool Handled { get; set; }
    }

    public class CoreWebView2MoveFocusRequestedEventArgs : EventArgs
    {
        public CoreWebView2MoveFocusReason Reason { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        internal string Mensagem;
        public string TryGetWebMessageAsString() { return Mensagem; }
    }

    public class CoreWebView2WindowFeatures { public bool HasSize { get; internal set; } }

    public class CoreWebView2NewWindowRequestedEventArgs : ArgumentoAdiavel
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }
        public CoreWebView2WindowFeatures WindowFeatures { get; } = new CoreWebView2WindowFeatures();
    }

    public class CoreWebView2PermissionRequestedEventArgs : ArgumentoAdiavel
    {
        public string Uri { get; internal set; }
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2ScriptDialogOpeningEventArgs : ArgumentoAdiavel
    {
        public string Uri { get; internal set; }
        public CoreWebView2ScriptDialogKind Kind { get; internal set; }
        public string Message { get; internal set; }
        public string DefaultText { get; internal set; }
        public string ResultText { get; set; }
        internal bool Aceito;
        public void Accept() { Aceito = true; }
    }

    public class CoreWebView2BasicAuthenticationResponse
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public class CoreWebView2BasicAuthenticationRequestedEventArgs : ArgumentoAdiavel
    {
        public string Uri { get; internal set; }
        public string Challenge { get; internal set; }
        public CoreWebView2BasicAuthenticationResponse Response { get; } = new CoreWebView2BasicAuthenticationResponse();
        public bool Cancel { get; set; }
    }

    public class CoreWebView2ContextMenuTarget
    {
        public CoreWebView2ContextMenuTargetKind Kind { get; internal set; }
        public bool IsEditable { get; internal set; }
        public bool HasLinkUri { get; internal set; }
        public string LinkUri { get; internal set; }
        public bool HasSourceUri { get; internal set; }
        public string SourceUri { get; internal set; }
        public string PageUri { get; internal set; }
    }

    public class CoreWebView2ContextMenuItem
    {
        public string Name { get; internal set; }
        public string Label { get; internal set; }
        public int CommandId { get; internal set; }
        public string ShortcutKeyDescription { get; internal set; }
        public CoreWebView2ContextMenuItemKind Kind { get; internal set; }
        public bool IsEnabled { get; internal set; } = true;
        public bool IsChecked { get; internal set; }
        public IList<CoreWebView2ContextMenuItem> Children { get; } = new List<CoreWebView2ContextMenuItem>();
        internal Action Acao;
    }

    public class CoreWebView2ContextMenuRequestedEventArgs : ArgumentoAdiavel
    {
        public CoreWebView2ContextMenuTarget ContextMenuTarget { get; internal set; }
        public IList<CoreWebView2ContextMenuItem> MenuItems { get; } = new List<CoreWebView2ContextMenuItem>();
        public Point Location { get; internal set; }
        public bool Handled { get; set; }
        public int SelectedCommandId { get; set; } = -1;
    }

    public class CoreWebView2HttpRequestHeaders
    {
        internal readonly Dictionary<string, string> Valores = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public void SetHeader(string name, string value) { Valores[name] = value; }
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; internal set; }
        public string Method { get; internal set; } = "GET";
        public CoreWebView2HttpRequestHeaders Headers { get; } = new CoreWebView2HttpRequestHeaders();
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
    }

    /// <summary>
    /// These arguments carry no members, unlike WebView2, whose process-failure arguments report
    /// the failed process kind, exit code and reason.
    /// </summary>
    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public class CoreWebView2Cookie
    {
        public string Name { get; internal set; }
        public string Value { get; set; }
        public string Domain { get; internal set; }
        public string Path { get; internal set; }
        public bool IsSecure { get; set; }
        public bool IsHttpOnly { get; set; }
        public DateTime Expires { get; set; } = DateTime.MaxValue;
    }

    /// <summary>Cookies of a profile, kept in memory.</summary>
    public class CoreWebView2CookieManager
    {
        internal readonly List<CoreWebView2Cookie> Cookies = new List<CoreWebView2Cookie>();
        public CoreWebView2Cookie CreateCookie(string name, string value, string domain, string path)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(domain)) throw new ArgumentException("Cookie sem nome ou domínio.");
            return new CoreWebView2Cookie { Name = name, Value = value, Domain = domain, Path = string.IsNullOrEmpty(path) ? "/" : path };
        }
        public void AddOrUpdateCookie(CoreWebView2Cookie cookie)
        {
            lock (Cookies)
            {
                Cookies.RemoveAll(c => c.Name == cookie.Name && c.Domain == cookie.Domain && c.Path == cookie.Path);
                Cookies.Add(cookie);
            }
        }
        /// <summary>The Cookie header for an address: the unexpired cookies whose domain and path match.</summary>
        internal string Cabecalho(Uri endereco)
        {
            lock (Cookies)
            {
                var partes = new List<string>();
                foreach (var c in Cookies)
                {
                    string dominio = c.Domain.TrimStart('.');
                    bool host = endereco.Host.Equals(dominio, StringComparison.OrdinalIgnoreCase) || endereco.Host.EndsWith("." + dominio, StringComparison.OrdinalIgnoreCase);
                    if (host && endereco.AbsolutePath.StartsWith(c.Path, StringComparison.Ordinal) && c.Expires > DateTime.Now && (!c.IsSecure || endereco.Scheme == "https"))
                        partes.Add(c.Name + "=" + c.Value);
                }
                return string.Join("; ", partes);
            }
        }
    }

    /// <summary>An extension kept in the profile: a folder with a manifest.json.</summary>
    public class CoreWebView2BrowserExtension
    {
        internal CoreWebView2Profile Perfil;
        public string Id { get; internal set; }
        public string Name { get; internal set; }
        public bool IsEnabled { get; internal set; } = true;
        public Task EnableAsync(bool isEnabled) { IsEnabled = isEnabled; return Task.FromResult(0); }
        public Task RemoveAsync() { Perfil.Extensoes.Remove(this); return Task.FromResult(0); }
    }

    public class CoreWebView2Profile
    {
        internal readonly List<CoreWebView2BrowserExtension> Extensoes = new List<CoreWebView2BrowserExtension>();
        internal readonly List<string> Visitados = new List<string>();
        public string ProfileName { get; internal set; }
        public CoreWebView2TrackingPreventionLevel PreferredTrackingPreventionLevel { get; set; } = CoreWebView2TrackingPreventionLevel.Balanced;
        public string DefaultDownloadFolderPath { get; set; }
        public CoreWebView2PreferredColorScheme PreferredColorScheme { get; set; }
        public CoreWebView2CookieManager CookieManager { get; } = new CoreWebView2CookieManager();

        public Task ClearBrowsingDataAsync() { return ClearBrowsingDataAsync((CoreWebView2BrowsingDataKinds)(-1)); }

        /// <summary>
        /// Only the Cookies and BrowsingHistory flags have an effect here. Cache, storage,
        /// download, autofill and password data are ignored, unlike WebView2, which clears each
        /// kind named in the flags. The parameterless overload passes all bits set, so it also
        /// clears just those two.
        /// </summary>
        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds kinds)
        {
            if ((kinds & CoreWebView2BrowsingDataKinds.Cookies) != 0) lock (CookieManager.Cookies) CookieManager.Cookies.Clear();
            if ((kinds & CoreWebView2BrowsingDataKinds.BrowsingHistory) != 0) Visitados.Clear();
            return Task.FromResult(0);
        }

        public Task<IReadOnlyList<CoreWebView2BrowserExtension>> GetBrowserExtensionsAsync()
        {
            return Task.FromResult<IReadOnlyList<CoreWebView2BrowserExtension>>(Extensoes.ToArray());
        }

        /// <summary>Adds the unpacked extension in a folder; its name comes from manifest.json.</summary>
        public Task<CoreWebView2BrowserExtension> AddBrowserExtensionAsync(string extensionFolderPath)
        {
            string manifesto = System.IO.Path.Combine(extensionFolderPath ?? "", "manifest.json");
            if (!System.IO.File.Exists(manifesto)) throw new ArgumentException("A pasta não tem manifest.json.");
            var dados = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(System.IO.File.ReadAllText(manifesto)) as Dictionary<string, object>;
            object nome = null;
            if (dados == null || !dados.TryGetValue("name", out nome)) throw new ArgumentException("manifest.json sem nome.");
            var extensao = new CoreWebView2BrowserExtension { Perfil = this, Id = Guid.NewGuid().ToString("N").Substring(0, 32), Name = Convert.ToString(nome) };
            Extensoes.Add(extensao);
            return Task.FromResult(extensao);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>The engine's Windows Forms control. WebAccess hosts the controller itself (VisorWeb) and only names this namespace.</summary>
    public class WebView2 : System.Windows.Forms.Control { }
}
