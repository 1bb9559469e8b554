/*
 * Checks that the password vault imports a CSV from a temporary file, keeps quoted commas inside
 * fields, skips the card row, finds the login by host under another path, counts a repeated import
 * as equal, and rejects a header lacking the expected columns.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace WebAccess.Testes
{
    public class SenhasTestes
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so Ambiente.Preparar runs before every one.
        /// </summary>
        public SenhasTestes() { Ambiente.Preparar(); }

        [Fact]
        public void CsvExportadoEImportadoEAchadoPeloEndereco_ESoLoginsContam()
        {
            string csv = Path.Combine(Path.GetTempPath(), "senhas-" + System.Guid.NewGuid().ToString("N") + ".csv");
            File.WriteAllText(csv, "name,url,username,password,type\n\"Loja, centro\",https://loja.exemplo.com/entrar,ana,\"se,gredo\",login\nCartão,https://banco.exemplo.com/,x,y,card\n");
            var r = CofreSenhas.ImportarCsv(csv);
            Assert.Equal(1, r.Adicionadas);
            Assert.Equal(1, r.Ignoradas);
            var achada = CofreSenhas.ParaEndereco("https://loja.exemplo.com/outra").Single();
            Assert.Equal("ana", achada.Usuario);
            Assert.Equal("se,gredo", achada.Senha);
            // The unchanged row from the first import now counts under Iguais.
            Assert.Equal(1, CofreSenhas.ImportarCsv(csv).Iguais);
            File.WriteAllText(csv, "nome,senha\nx,y\n");
            Assert.Throws<InvalidDataException>(() => CofreSenhas.ImportarCsv(csv));
        }
    }
}
