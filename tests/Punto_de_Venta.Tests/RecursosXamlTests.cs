/*
 * Scans the program's XAML files for two resource errors that WPF reports only while a view is
 * built. Every StaticResource key must be defined somewhere, either by an x:Key in the compiled
 * XAML or by a Resources["…"] = assignment in the C# code. A key used for Style or BasedOn must
 * not belong to an element other than a Style. The checks are textual, so a key defined in any
 * file counts for every file.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Punto_de_Venta.Tests;

public class RecursosXamlTests
{
    /// <summary>
    /// CallerFilePath gives this source file's path when it is compiled, so src is found two
    /// folders above the test project wherever the tests run.
    /// </summary>
    private static string Src([System.Runtime.CompilerServices.CallerFilePath] string aqui = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(aqui)!, "..", "..", "src"));

    /// <summary>The XAML files the program compiles: every .xaml under src but those the csproj removes.</summary>
    private static IEnumerable<string> XamlDelPrograma()
    {
        var src = Src();
        var csproj = File.ReadAllText(Path.Combine(src, "Punto_de_Venta.csproj"));
        var fuera = Regex.Matches(csproj, "<Page Remove=\"([^\"]+)\"").SelectMany(m => m.Groups[1].Value.Split(';'))
            .Select(g => new Regex("^" + Regex.Escape(g).Replace(@"\*\*/", "(.*/)?").Replace(@"\*\*", ".*").Replace(@"\*", "[^/]*") + "$", RegexOptions.IgnoreCase))
            .ToList();
        // The paths are made relative with forward slashes so the globs match on Windows too. XAML
        // under bin/ and obj/ is left out.
        return Directory.EnumerateFiles(src, "*.xaml", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(src, f).Replace('\\', '/'))
            .Where(r => !r.StartsWith("bin/") && !r.StartsWith("obj/") && !fuera.Any(x => x.IsMatch(r)))
            .Select(r => Path.Combine(src, r));
    }

    [Fact]
    public void CadaStaticResourceEstaDefinidoEnAlgunaParte()
    {
        var src = Src();
        var xaml = XamlDelPrograma().ToList();
        // The scan must find at least App.xaml, so an empty scan cannot pass unnoticed.
        Assert.Contains(xaml, f => f.EndsWith("App.xaml"));
        var definidas = new HashSet<string>(xaml.SelectMany(f => Regex.Matches(File.ReadAllText(f), "x:Key=\"([^\"]+)\"").Select(m => m.Groups[1].Value)));
        // Keys assigned from C# through Resources["key"] = count as defined as well.
        foreach (var cs in Directory.EnumerateFiles(src, "*.cs", SearchOption.AllDirectories))
            definidas.UnionWith(Regex.Matches(File.ReadAllText(cs), "Resources\\[\"(\\w+)\"\\]\\s*=").Select(m => m.Groups[1].Value));

        // Only the plain form {StaticResource Key} is matched. Each missing key is reported once
        // per file, as "file: key".
        var faltantes = xaml.SelectMany(f => Regex.Matches(File.ReadAllText(f), @"\{StaticResource\s+([\w.]+)\}")
                .Select(m => m.Groups[1].Value).Where(k => !definidas.Contains(k)).Select(k => $"{Path.GetFileName(f)}: {k}"))
            .Distinct().ToList();
        Assert.Empty(faltantes);
    }

    /// <summary>A key given to a Style property must name a Style; WPF throws while the view is built otherwise.</summary>
    [Fact]
    public void CadaClaveUsadaComoEstiloEsUnStyle()
    {
        var xaml = XamlDelPrograma().Select(File.ReadAllText).ToList();
        // Any element with an x:Key whose tag is not Style counts as a non-style key, whatever its
        // tag, for example a brush.
        var noEstilos = new HashSet<string>(xaml.SelectMany(t => Regex.Matches(t, "<([\\w:.]+)\\s[^>]*?x:Key=\"([^\"]+)\"")
            .Where(m => m.Groups[1].Value != "Style").Select(m => m.Groups[2].Value)));
        // A key used in Style= or BasedOn= with StaticResource or DynamicResource is flagged if
        // any element other than a Style defines it.
        var mal = xaml.SelectMany(t => Regex.Matches(t, @"(?:Style|BasedOn)=""\{(?:Static|Dynamic)Resource\s+([\w.]+)\}""")
            .Select(m => m.Groups[1].Value)).Where(noEstilos.Contains).Distinct().ToList();
        Assert.Empty(mal);
    }
}
