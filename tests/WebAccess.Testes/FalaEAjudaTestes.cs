/*
 * Checks the speech and guided-help layer through Windows Forms controls that are never shown: the
 * spoken description of a checkbox, a list and a password field, the speech keys that change
 * settings and switch speech on and off, the text of shortcut hints, and F4 turning guided help
 * on.
 */
using System;
using System.IO;
using System.Windows.Forms;
using AjudaGuiada;
using FalaNativa;
using Xunit;

namespace WebAccess.Testes
{
    public class FalaEAjudaTestes
    {
        [Fact]
        public void DescricaoDeCaixaDeSelecaoListaECampo()
        {
            // The & mnemonic marker is dropped from the label and the checked state is read out.
            Assert.Equal("Aceito, caixa de seleção, marcado", SpeechDescription.Describe(new CheckBox { Text = "&Aceito", Checked = true }));
            var lista = new ListBox { AccessibleName = "Cores" };
            lista.Items.AddRange(new object[] { "azul", "verde" });
            lista.SelectedIndex = 1;
            // The position is the selected index plus one over the item count: index 1 of two
            // items gives 2 de 2.
            Assert.Equal("Cores, lista, verde, 2 de 2", SpeechDescription.Describe(lista));
            Assert.Equal("Senha, campo de senha", SpeechDescription.Describe(new TextBox { AccessibleName = "Senha", UseSystemPasswordChar = true, Text = "segredo" }));
        }

        [Fact]
        public void F2EInsertCtrlMudamOsAjustes_EFalaSoComAFalaLigada()
        {
            string registro = Path.GetTempFileName();
            // The test expects each spoken line to be written to the file named by this variable,
            // which is what the assertions below read.
            Environment.SetEnvironmentVariable("WEBACCESS_FALA", registro);
            var ajustes = new SpeechSettings();
            int salvos = 0;
            using (var fala = new WinFormsSpeechController(ajustes, () => salvos++))
            {
                // Speech starts off in fresh settings, so this line must not reach the file.
                fala.Say("antes", true);
                Assert.True(fala.HandleSpeechKey(Keys.F2, Keys.None, false, false));
                Assert.True(ajustes.Enabled);
                Assert.True(fala.HandleSpeechKey(Keys.Right, Keys.Control, true, false));
                Assert.True(fala.HandleSpeechKey(Keys.Up, Keys.Control, true, false));
                Assert.Equal(1, ajustes.Rate);
                fala.Say("depois", true);
                Assert.True(fala.HandleSpeechKey(Keys.F2, Keys.None, false, false));
                fala.Say("desligada", true);
            }
            Environment.SetEnvironmentVariable("WEBACCESS_FALA", null);
            string[] linhas = File.ReadAllLines(registro);
            Assert.DoesNotContain("antes", linhas);
            Assert.Contains("depois", linhas);
            Assert.DoesNotContain("desligada", linhas);
            Assert.False(ajustes.Enabled);
            // Four keys are handled above but three saves are expected.
            Assert.Equal(3, salvos);
        }

        [Fact]
        public void TextoDoAtalhoVemDasTeclas()
        {
            Assert.Equal("Atalho para voltar: Alt+Seta para a esquerda.", new GuidedHelpShortcut("voltar", Keys.Alt | Keys.Left, false).Text);
            Assert.Equal("Também pode usar, para nova guia: Ctrl+T.", new GuidedHelpShortcut("nova guia", Keys.Control | Keys.T, true).Text);
            Assert.Equal("Espaço marca ou desmarca.", GuidedHelpHints.Default(new CheckBox()));
            Assert.Equal("", GuidedHelpHints.Default(new Panel()));
        }

        [Fact]
        public void F4LigaAAjudaECtrlNaoEConsumido()
        {
            var opcoes = new GuidedHelpOptions();
            string falado = null;
            using (var ajuda = new GuidedHelpController(opcoes, (t, i) => falado = t, null))
            {
                Assert.True(ajuda.HandleKey(Keys.F4, false));
                Assert.True(opcoes.Enabled && opcoes.Initialized);
                Assert.Equal("Ajuda guiada ligada. F4 desliga.", falado);
                // A lone Ctrl press is left to other handlers; F4 again with the second argument
                // true is consumed but leaves help on.
                Assert.False(ajuda.HandleKey(Keys.ControlKey, false));
                Assert.True(ajuda.HandleKey(Keys.F4, true));
                Assert.True(opcoes.Enabled);
            }
        }
    }
}
