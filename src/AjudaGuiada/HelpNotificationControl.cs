using System;
using System.Windows.Forms;

namespace AjudaGuiada
{
    /// <summary>
    /// Controle invisível que entrega um texto ao leitor de telas pela notificação de acessibilidade
    /// do Windows Forms, onde o runtime a tem.
    /// </summary>
    public sealed class HelpNotificationControl : Control
    {
        public HelpNotificationControl()
        {
            Size = System.Drawing.Size.Empty;
            TabStop = false;
            AccessibleRole = AccessibleRole.StaticText;
        }

        /// <summary>Passa o texto ao leitor; interromper corta o que ele está lendo.</summary>
        public void Notify(string text, bool interrupt, string activity)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            AccessibleName = text;
            foreach (var method in typeof(AccessibleObject).GetMethods())
            {
                var parameters = method.GetParameters();
                if (method.Name != "RaiseAutomationNotification" || parameters.Length != 3) continue;
                // ActionCompleted (2) and ImportantAll (2) interrupt; Other (4) and All (1) queue.
                object kind = Enum.ToObject(parameters[0].ParameterType, interrupt ? 2 : 4);
                object processing = Enum.ToObject(parameters[1].ParameterType, interrupt ? 2 : 1);
                method.Invoke(AccessibilityObject, new[] { kind, processing, text });
                return;
            }
        }
    }
}
