/*
 * Holds the tray icon's geometry in the 32×32 SVG frame. `Ponto` turns a degree angle and radius
 * into coordinates around the centre (16, 16), with y pointing down. `CaminhoDoTraco` uses it to
 * write an SVG path: one large arc of radius `Raio` plus a short spoke at each angle in `Angulos`.
 * Numbers are printed with an invariant decimal point and at most three decimals.
 */
using System.Globalization;
using System.Text;

namespace Talritro.Base;

/// <summary>
/// Geometria do ícone da barra, no quadro de 32 por 32 dos SVGs.
/// </summary>
public static class Orbita
{
    public const double Quadro = 32;
    public const double Raio = 9.6;
    public const double Satelite = 2.05;
    public const double No = 2.7;
    public const double HasteDe = 3.66;
    public const double HasteAte = 6.76;
    /// <summary>
    /// Sweeping clockwise from 348° to 312° covers 324°, leaving a 36° gap in the ring.
    /// </summary>
    public const double ArcoDe = 348;
    public const double ArcoAte = 312;

    /// <summary>Espessura do traço.</summary>
    public const double Traco = 1.75;

    /// <summary>
    /// The angles are 120° apart, starting at the top.
    /// </summary>
    public static IReadOnlyList<double> Angulos { get; } = new[] { -90d, 30, 150 };

    /// <summary>
    /// Ponto a uma distância do centro. O ângulo fica em graus, como nos SVGs, com y para baixo e -90 lá no
    /// alto.
    /// </summary>
    public static (double X, double Y) Ponto(double graus, double raio)
    {
        double radianos = graus * Math.PI / 180;
        // Example: `Ponto(-90, 9.6)` gives (16, 6.4), the top of the ring.
        return (16 + raio * Math.Cos(radianos), 16 + raio * Math.Sin(radianos));
    }

    /// <summary>
    /// O path do traço, só as linhas: o arco grande entre ArcoDe e ArcoAte e uma haste para cada
    /// satélite. Em coordenadas de 32, no sistema do SVG.
    /// </summary>
    public static string CaminhoDoTraco()
    {
        StringBuilder caminho = new StringBuilder();
        // Arc flags "0 1 1": no rotation, large arc (the span is over 180°), and sweep toward
        // increasing angles, that is, clockwise on screen.
        caminho.Append('M').Append(Xy(Ponto(ArcoDe, Raio)))
            .Append(" A").Append(Numero(Raio)).Append(',').Append(Numero(Raio))
            .Append(" 0 1 1 ").Append(Xy(Ponto(ArcoAte, Raio)));

        foreach (double angulo in Angulos)
        {
            // Each spoke is a separate move-then-line from radius 3.66 out to 6.76 at the same
            // angle.
            caminho.Append(" M").Append(Xy(Ponto(angulo, HasteDe)))
                .Append(" L").Append(Xy(Ponto(angulo, HasteAte)));
        }

        return caminho.ToString();
    }

    private static string Xy((double X, double Y) ponto) => Numero(ponto.X) + "," + Numero(ponto.Y);

    /// <summary>
    /// "0.###" drops trailing zeros and keeps at most three decimals; the invariant culture keeps
    /// the decimal point as '.'. Example: 9.6 is written "9.6".
    /// </summary>
    private static string Numero(double valor) => valor.ToString("0.###", CultureInfo.InvariantCulture);
}
