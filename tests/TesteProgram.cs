/*
 * An unknown option must exit with CodArgumente and print both the error and the help text with
 * the exit codes.
 */
using Xunit;

namespace ComprimaPDF.Teste {
    public class TesteProgram : Mediu {
        [Fact]
        public void ArgumentGresitDaCodul1SiAjutorul() {
            string iesire;
            Assert.Equal(Program.CodArgumente, Main(out iesire, "--cli", "--bogus"));
            Assert.Contains("Opțiune necunoscută: --bogus", iesire);
            Assert.Contains("Coduri de ieșire", iesire);
        }
    }
}
