using System.Text;
using System.Text.Json;

namespace Talritro.Base;

public static class PaginaDeRetorno
{
    public const string Politica = "default-src 'none'; style-src 'unsafe-inline'";
    public const string Nome = "Agents Hub";
    private const double Simbolo = 24;

    public static string Html(bool recebido)
    {
        var titulo = recebido ? "Autorização recebida" : "Autorização cancelada";
        var mensagem = recebido
            ? "Pode fechar esta aba e voltar ao Talritro Gantt."
            : "Nada foi conectado. Pode fechar esta aba.";
        var linhas = new[]
        {
            "<!doctype html>",
            "<html lang=\"pt-BR\">",
            "<head>",
            "<meta charset=\"utf-8\">",
            "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">",
            "<meta name=\"color-scheme\" content=\"light dark\">",
            $"<title>{TextosDaJanela.Produto}</title>",
            "<style>",
            Estilo(),
            "</style>",
            "</head>",
            "<body>",
            "<main>",
            $"<div class=\"logotipo\">{OrbitaEmSvg()}<span>{Nome}</span></div>",
            $"<h1>{titulo}</h1>",
            $"<p>{mensagem}</p>",
            "</main>",
            "</body>",
            "</html>",
        };
        return string.Join("\n", linhas);
    }

    private static string Estilo()
    {
        using var documento = Tema.Tokens();
        var raiz = documento.RootElement;
        var tipografia = raiz.GetProperty("tipografia");
        var titulo = tipografia.GetProperty("titulo");
        var pesos = tipografia.GetProperty("sans").GetProperty("pesos");
        int pesoDoTitulo = pesos.EnumerateArray().Max(peso => peso.GetInt32());
        double tracking = double.Parse(
            titulo.GetProperty("tracking").GetString()!.Replace("em", string.Empty, StringComparison.Ordinal),
            System.Globalization.CultureInfo.InvariantCulture);
        var linhas = new[]
        {
        $":root {{ {Variaveis(raiz.GetProperty("claro"))} }}",
        $"@media (prefers-color-scheme: dark) {{ :root {{ {Variaveis(raiz.GetProperty("escuro"))} }} }}",
        "* { box-sizing: border-box; margin: 0; }",
        $"body {{ min-height: 100vh; display: grid; place-items: center; padding: {Px(Espaco(raiz, 24))}; " +
            "background: var(--fundo); color: var(--texto); font-family: system-ui, -apple-system, sans-serif; " +
            "text-align: center; }",
        $"main {{ max-width: 100%; padding: {Px(Espaco(raiz, 48))}; background: var(--superficie); " +
            $"border: 1px solid var(--borda); border-radius: {Px(raiz.GetProperty("raio").GetProperty("card").GetDouble())}; }}",
        $".logotipo {{ display: inline-flex; align-items: center; gap: {Px(9)}; margin-bottom: {Px(Espaco(raiz, 32))}; " +
            $"color: var(--marca); font-size: {Px(22.5)}; font-weight: {Numero(pesoDoTitulo)}; }}",
        $".logotipo svg {{ width: {Px(Simbolo)}; height: {Px(Simbolo)}; }}",
        $"h1 {{ margin-bottom: {Px(Espaco(raiz, 8))}; font-size: {Px(titulo.GetProperty("tamanho").GetDouble())}; " +
            $"font-weight: {Numero(titulo.GetProperty("peso").GetDouble())}; letter-spacing: {Numero(tracking)}em; }}",
        "p { color: var(--suave); }",
        };
        return string.Join("\n", linhas);
    }

    /// <summary>
    /// O logotipo da página sai dos mesmos pontos do ícone de bandeja (Orbita.Ponto), já em vetor.
    /// </summary>
    private static string OrbitaEmSvg()
    {
        var raios = new StringBuilder();
        var estrelas = new StringBuilder();
        foreach (var angulo in Orbita.Angulos)
        {
            raios.Append('M').Append(Xy(Orbita.Ponto(angulo, Orbita.HasteDe)))
                .Append('L').Append(Xy(Orbita.Ponto(angulo, Orbita.HasteAte)));
            estrelas.Append(Circulo(Orbita.Ponto(angulo, Orbita.Raio), Orbita.Satelite, "marca"));
        }
        var orbita = Numero(Orbita.Raio);
        var caminho = $"M{Xy(Orbita.Ponto(Orbita.ArcoDe, Orbita.Raio))}" +
            $"A{orbita} {orbita} 0 1 1 {Xy(Orbita.Ponto(Orbita.ArcoAte, Orbita.Raio))}";
        return $"<svg viewBox=\"0 0 {Numero(Orbita.Quadro)} {Numero(Orbita.Quadro)}\" aria-hidden=\"true\">" +
            $"<path d=\"{caminho}{raios}\" fill=\"none\" stroke=\"var(--marca)\" stroke-width=\"{Numero(Orbita.Traco)}\" stroke-linecap=\"round\"/>" +
            $"{estrelas}" +
            Circulo(Orbita.Ponto(0, 0), Orbita.No, "acento") +
            "</svg>";
    }

    private static string Circulo((double X, double Y) centro, double raio, string cor) =>
        $"<circle cx=\"{Numero(centro.X)}\" cy=\"{Numero(centro.Y)}\" r=\"{Numero(raio)}\" fill=\"var(--{cor})\"/>";

    private static string Variaveis(JsonElement paleta) =>
        string.Join(" ", Cores.Select(nome =>
            $"--{nome}: {paleta.GetProperty(nome).GetProperty("hex").GetString()!.ToUpperInvariant()};"));

    /// <summary>Devolve o valor de um degrau exato da marca; outro valor é bug de quem chama.</summary>
    private static double Espaco(JsonElement raiz, int degrau)
    {
        var existe = raiz.GetProperty("espaco").EnumerateArray()
            .Any(valor => valor.GetInt32() == degrau);
        if (!existe)
        {
            throw new InvalidOperationException(
                $"O espaço {degrau.ToString(System.Globalization.CultureInfo.InvariantCulture)} não está na marca.");
        }
        return degrau;
    }

    private static string Xy((double X, double Y) ponto) => $"{Numero(ponto.X)} {Numero(ponto.Y)}";

    private static string Px(double valor) => $"{Numero(valor)}px";

    private static string Numero(double valor) =>
        valor.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    public static IReadOnlyList<string> Cores { get; } =
        ["fundo", "superficie", "borda", "marca", "acento", "texto", "suave"];
}
