/*
 * Captures the visible area of a tab's web view as an image for AI image description. The preview
 * is taken as PNG and decoded. If a rectangle is given, it is scaled from page units to capture
 * pixels and clipped to the image. The result is shrunk so its longer side is at most LadoMaximo,
 * drawn on white, and re-encoded as PNG bytes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace WebAccess
{
    /// <summary>
    /// Captura da área visível da página, para descrição por imagem com inteligência
    /// artificial. Se um retângulo for informado, só essa área é recortada.
    /// </summary>
    internal static class Captura
    {
        // Lado maior, em pixels, da imagem devolvida.
        private const int LadoMaximo = 1344;

        /// <summary>
        /// retangulo may be null, which means the whole view. Otherwise it is read through
        /// Guia.Numero under the keys "janela", "x", "y", "w" and "h".
        /// </summary>
        public static async Task<byte[]> CapturarAsync(
            Guia guia,
            Dictionary<string, object> retangulo
        )
        {
            byte[] bruto;
            using (MemoryStream fluxo = new MemoryStream())
            {
                await guia.Nucleo.CapturePreviewAsync(
                    CoreWebView2CapturePreviewImageFormat.Png,
                    fluxo
                );
                bruto = fluxo.ToArray();
            }
            // A GDI+ Bitmap keeps reading from the stream it was built on, so entrada stays open
            // for as long as original is in use.
            using (MemoryStream entrada = new MemoryStream(bruto))
            using (Bitmap original = new Bitmap(entrada))
            {
                Rectangle recorte = new Rectangle(0, 0, original.Width, original.Height);
                if (retangulo != null)
                {
                    // "janela" is the width the coordinates were measured against. It is clamped
                    // to at least 1, so the division never uses zero. Example: a 1920-pixel
                    // capture with janela 960 gives escala 2, so x 100 becomes 200.
                    double referencia = Math.Max(1.0, Guia.Numero(retangulo, "janela"));
                    double escala = original.Width / referencia;
                    int x = (int)(Guia.Numero(retangulo, "x") * escala);
                    int y = (int)(Guia.Numero(retangulo, "y") * escala);
                    int larguraPedida = (int)(Guia.Numero(retangulo, "w") * escala);
                    int alturaPedida = (int)(Guia.Numero(retangulo, "h") * escala);
                    Rectangle pedido = new Rectangle(x, y, larguraPedida, alturaPedida);
                    // Clipping to the image bounds keeps the crop inside the bitmap. A request
                    // entirely outside the image gives an empty rectangle.
                    Rectangle visivel = Rectangle.Intersect(
                        pedido,
                        new Rectangle(0, 0, original.Width, original.Height)
                    );
                    // A visible part smaller than 16 pixels on either side is ignored, and the
                    // whole view is used instead.
                    if (visivel.Width >= 16 && visivel.Height >= 16)
                    {
                        recorte = visivel;
                    }
                }
                // The factor is capped at 1, so small crops are never enlarged. Example: a
                // 2688x1000 crop gives 1344/2688 = 0.5, so the output is 1344x500.
                double reducao = Math.Min(
                    1.0,
                    (double)LadoMaximo / Math.Max(recorte.Width, recorte.Height)
                );
                // The truncated size is kept at least 1. For example, a 3000x1 crop scales its
                // height to 0.448, which truncates to 0 and is raised to 1.
                int largura = Math.Max(1, (int)(recorte.Width * reducao));
                int altura = Math.Max(1, (int)(recorte.Height * reducao));
                // The 24-bit format has no alpha, so any transparency in the capture ends up
                // composited over the white fill.
                using (Bitmap final = new Bitmap(
                    largura,
                    altura,
                    System.Drawing.Imaging.PixelFormat.Format24bppRgb
                ))
                {
                    using (Graphics g = Graphics.FromImage(final))
                    {
                        g.InterpolationMode =
                            System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.Clear(Color.White);
                        g.DrawImage(original, new Rectangle(0, 0, largura, altura), recorte,
                            GraphicsUnit.Pixel);
                    }
                    using (MemoryStream saida = new MemoryStream())
                    {
                        final.Save(saida, ImageFormat.Png);
                        return saida.ToArray();
                    }
                }
            }
        }
    }
}
