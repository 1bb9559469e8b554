/*
 * Checks that command-line arguments are parsed into address, private mode and app id whatever
 * their order, and that arguments sent from another instance reach the listener of the first.
 */
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace WebAccess.Testes
{
    public class InicioTestes
    {
        [Fact]
        public void LinhaDeComandoChegaAApp()
        {
            var (url, anonimo, aplicativo) = App.LerArgumentos(new[] { "--anonimo", "exemplo.com", "--app=abc123" });
            Assert.Equal("exemplo.com", url);
            Assert.True(anonimo);
            Assert.Equal("abc123", aplicativo);
            // With no arguments each part keeps its empty value: no address, not private, no app.
            Assert.Equal((null, false, null), App.LerArgumentos(new string[0]));
        }

        [Fact]
        public void ArgumentosEnviadosChegamAQuemEscuta()
        {
            var recebidos = new TaskCompletionSource<string[]>();
            InstanciaUnica.Escutar(a => recebidos.TrySetResult(a));
            // The listener's pipe appears a moment after its thread starts.
            Assert.True(SpinWait.SpinUntil(() => InstanciaUnica.EnviarParaPrimeira(new[] { "https://exemplo.com/", "--anonimo" }), 5000));
            Assert.True(recebidos.Task.Wait(5000));
            Assert.Equal(new[] { "https://exemplo.com/", "--anonimo" }, recebidos.Task.Result);
        }
    }
}
