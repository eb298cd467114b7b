/*
 * Draws the brand from Orbita's geometry with the brushes named by Pinceis.Chave: the icon (the
 * ring with its spokes, the three satellites and the centre node) and the signature (the icon
 * beside the brand's name). It also renders the icon into the tray's icon.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Talritro.Base;
using Path = System.Windows.Shapes.Path;

namespace Talritro.Windows;

/// <summary>O ícone e a assinatura da marca, desenhados da Orbita.</summary>
internal static class Marca
{
    /// <summary>O ícone num quadrado do tamanho dado.</summary>
    internal static FrameworkElement Icone(double tamanho)
    {
        var quadro = new Canvas { Width = Orbita.Quadro, Height = Orbita.Quadro };
        var traco = new Path
        {
            Data = Geometry.Parse(Orbita.CaminhoDoTraco()),
            StrokeThickness = Orbita.Traco,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
        };
        traco.SetResourceReference(Shape.StrokeProperty, Pinceis.Chave("marca"));
        quadro.Children.Add(traco);
        foreach (var angulo in Orbita.Angulos)
            quadro.Children.Add(Circulo(Orbita.Ponto(angulo, Orbita.Raio), Orbita.Satelite, "marca"));
        quadro.Children.Add(Circulo(Orbita.Ponto(0, 0), Orbita.No, "acento"));
        return new Viewbox { Width = tamanho, Height = tamanho, Child = quadro };
    }

    /// <summary>O ícone ao lado do nome da marca, na altura dada.</summary>
    internal static FrameworkElement Assinatura(double altura)
    {
        var nome = new TextBlock
        {
            Text = TextosDaJanela.Marca,
            FontSize = altura * 0.8,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(altura * 0.35, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        nome.SetResourceReference(TextBlock.ForegroundProperty, Pinceis.Chave("marca"));
        var assinatura = new StackPanel { Orientation = Orientation.Horizontal };
        assinatura.Children.Add(Icone(altura));
        assinatura.Children.Add(nome);
        return assinatura;
    }

    /// <summary>O ícone da bandeja, desenhado com os pincéis do app.</summary>
    internal static System.Drawing.Icon IconeDaBandeja()
    {
        var icone = Icone(32);
        icone.Resources = Application.Current.Resources;
        icone.Measure(new Size(32, 32));
        icone.Arrange(new Rect(0, 0, 32, 32));
        var imagem = new RenderTargetBitmap(32, 32, 96, 96, PixelFormats.Pbgra32);
        imagem.Render(icone);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(imagem));
        using var fluxo = new MemoryStream();
        png.Save(fluxo);
        fluxo.Position = 0;
        using var bitmap = new System.Drawing.Bitmap(fluxo);
        return System.Drawing.Icon.FromHandle(bitmap.GetHicon());
    }

    static Ellipse Circulo((double X, double Y) centro, double raio, string cor)
    {
        var circulo = new Ellipse { Width = raio * 2, Height = raio * 2 };
        circulo.SetResourceReference(Shape.FillProperty, Pinceis.Chave(cor));
        Canvas.SetLeft(circulo, centro.X - raio);
        Canvas.SetTop(circulo, centro.Y - raio);
        return circulo;
    }
}
