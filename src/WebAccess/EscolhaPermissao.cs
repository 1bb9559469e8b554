/*
 * Defines a permission's three possible choices, ask, allow or block; Perguntar comes first, so it
 * is the enum's default value.
 */
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Net.Http;
using FalaNativa;
using AjudaGuiada;
using UIA = System.Windows.Automation;
using UIAEvento = System.Windows.Automation.AutomationFocusChangedEventHandler;
using Microsoft.Web.WebView2.Core;
using CorretorOrtografico;

namespace WebAccess
{
    public enum EscolhaPermissao { Perguntar, Permitir, Bloquear }
}
