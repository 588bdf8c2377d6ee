/*
 * Shared enumerations and constants used across the program: quality levels, verification modes,
 * reservation outcomes, hand-off results, per-file processing states and license states, plus two
 * key constants. The enums give explicit numeric values, so code that stores or compares them as
 * integers keeps the same meaning even if members are reordered.
 */
namespace ComprimaPDF {
    internal enum Calitate {
        Normala = 0,
        Puternica = 1
    }

    internal static class CheieLicenta {
        /// <summary>
        /// RSA key in the XML form read by RSA.FromXmlString; it holds only Modulus and Exponent,
        /// so it is a public key that can verify signatures but not create them.
        /// </summary>
        internal const string Xml = "<RSAKeyValue><Modulus>t/HzEZPkf+oJi9HFz3xiJs0nrI5lb8NZoImsOzLh3V8IuFEJmWGNIJU6Q0IV3Nm4WduESXXrK2YmrIhvzeIfpXbANQvosO3qGqT3edsLqnGmftqrbYWlIagDUD0fju+e3cSl2bMRc1K7j9Y7aRlst3R3rMt8AqmiYe378I00+j1qERMXf0BASGtqKgfLtwWoTy/jnCt4eC1eywe84IMUBopfNM7yG0YEg5whneMdty0AAwq64MlqiG4r3mljwqbnQdup1MCDVSL4hVTAWPMCy9+xqimdrrl8A9B3829MrrkK/UPk3Vu4z1xIz6Vjyx1/RdbViw7/2HfF58ZWmlKTBQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }

    internal static class CheieSemnal {
        internal const string Valoare = "REPLACE_WITH_HMAC_KEY";
    }

    internal enum ModVerificare {
        Locala = 0,
        DacaOprita = 1,
        Automat = 2,
        Fortata = 3
    }

    internal enum Rezervare {
        Ok = 0,
        Limita = 1,
        Eroare = 2
    }

    internal enum RezultatPredare {
        Predat = 0,
        Fereastra = 1,
        PrimaNuRaspunde = 2
    }

    internal enum StareFisier {
        InAsteptare = 0,
        InLucru = 1,
        Comprimat = 2,
        Neschimbat = 3,
        Ignorat = 4,
        Sarit = 5,
        Eroare = 6,
        Neprocesat = 7
    }

    internal enum StareLicenta {
        Activa = 0,
        ActivaDeReinnoit = 1,
        VerificareCurand = 2,
        Proba = 3,
        Lipsa = 4,
        SemnaturaInvalida = 5,
        AltCalculator = 6,
        Expirata = 7,
        Retrasa = 8,
        Refuzata = 9,
        InAsteptare = 10,
        VerificareNecesara = 11
    }
}
