using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace CalbeVio.Tests
{
    public class RecursosTests
    {
        // A literal key given to the views' ObtenerTexto / ObtenerRecursoTexto (clave, predeterminado),
        // ConfiguracionView.T, TicketReparacionView.T, TryFindResource, FindResource or
        // LanguageManager.Get. A literal followed by two more literals is the (espanol, ingles,
        // portugues) form of ObtenerTexto, which looks nothing up.
        private static readonly Regex ClaveEnCodigo = new Regex(
            @"\b(?:ObtenerTexto|ObtenerRecursoTexto|T|TryFindResource|FindResource|LanguageManager\.Get)\(\s*""(\w+)""(?!\s*,\s*""(?:[^""\\]|\\.)*""\s*,)");

        private static readonly Regex ClaveEnXaml = new Regex(@"\{(?:Dynamic|Static)Resource\s+(\w+)\s*\}");

        private static readonly Regex Marcador = new Regex(@"\{\d+\}");

        private static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

        /// <summary>
        /// Every key the code under src/ looks up must stand, non-blank and with the same {n}
        /// placeholders as the Spanish text, in each language dictionary, unless another XAML file
        /// (App.xaml's menu styles, a view's own resources) defines it.
        /// </summary>
        [Fact]
        public void CadaDiccionarioTieneTodasLasClavesQueBuscaElCodigo()
        {
            var carpeta = new DirectoryInfo(AppContext.BaseDirectory);

            while (!File.Exists(Path.Combine(carpeta.FullName, "src", "CalbeVio.csproj")))
                carpeta = carpeta.Parent;

            string src = Path.Combine(carpeta.FullName, "src");
            string diccionarios = Path.Combine(src, "Resources");

            var claves = new HashSet<string>();
            var definidasEnOtroXaml = new HashSet<string>();

            foreach (string archivo in Directory.GetFiles(src, "*.*", SearchOption.AllDirectories))
            {
                string relativo = Path.GetRelativePath(src, archivo).Replace('\\', '/');

                if (relativo.StartsWith("obj/") || relativo.StartsWith("bin/"))
                    continue;

                if (archivo.EndsWith(".cs"))
                {
                    claves.UnionWith(ClaveEnCodigo.Matches(File.ReadAllText(archivo)).Select(m => m.Groups[1].Value));
                }
                else if (archivo.EndsWith(".xaml") && Path.GetDirectoryName(archivo) != diccionarios)
                {
                    claves.UnionWith(ClaveEnXaml.Matches(File.ReadAllText(archivo)).Select(m => m.Groups[1].Value));
                    definidasEnOtroXaml.UnionWith(XDocument.Load(archivo).Descendants()
                        .Select(e => (string)e.Attribute(Xaml + "Key")).Where(k => k != null));
                }
            }

            claves.ExceptWith(definidasEnOtroXaml);
            Assert.Contains("UsuarioSinPermiso", claves);

            Dictionary<string, string> espanol = null;

            foreach (string idioma in new[] { "es", "en", "pt" })
            {
                // XDocument.Load throws on XML that is not well-formed; ToDictionary on a missing
                // or repeated x:Key.
                XElement raiz = XDocument.Load(Path.Combine(diccionarios, "Strings." + idioma + ".xaml")).Root;
                Assert.Equal(XName.Get("ResourceDictionary", "http://schemas.microsoft.com/winfx/2006/xaml/presentation"), raiz.Name);

                var textos = raiz.Elements().ToDictionary(e => (string)e.Attribute(Xaml + "Key"), e => e.Value);
                espanol ??= textos;

                var faltantes = claves.Where(c => string.IsNullOrWhiteSpace(textos.GetValueOrDefault(c))).ToList();
                var marcadoresDistintos = textos.Keys.Where(c => espanol.ContainsKey(c) &&
                    string.Join(",", Marcador.Matches(textos[c]).Select(m => m.Value).OrderBy(m => m)) !=
                    string.Join(",", Marcador.Matches(espanol[c]).Select(m => m.Value).OrderBy(m => m))).ToList();

                Assert.True(faltantes.Count == 0, "Strings." + idioma + ".xaml no tiene: " + string.Join(", ", faltantes));
                Assert.True(marcadoresDistintos.Count == 0, "Strings." + idioma + ".xaml cambia los marcadores de: " + string.Join(", ", marcadoresDistintos));
            }
        }
    }
}
